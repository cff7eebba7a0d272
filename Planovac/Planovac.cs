/*
 * Runs delegates at planned times on one worker thread. The singleton PlanovacManager keeps
 * actions in a list sorted by start and guarded by one lock: NovaAkce inserts, OdeberAkci removes,
 * and StartPlanovace waits on the lock's monitor until the head is due, then runs it. Inserting a
 * new head or removing the head sets Prerusit and pulses, so the worker recomputes its wait
 * instead of running. Repeating actions are reinserted with their start advanced by
 * ZiskejInterval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Planovac.Jobs;

namespace Planovac
{
   

    public class Planovac
    {
        public void InitSheduler()
        {
          Test();
        }
        public void Test()
        {
            // Due in five seconds, then every 5000 ms through Testovaci5.
            PlanovacManager.Instance.PridejAkci(new Del(TestHandler), IntervalPlanovace.Testovaci5, DateTime.Now.AddSeconds(5), 1, "KontrolaSystemu", null);
            PlanovacManager.Instance.PridejAkci(new Del(TestHandler2), IntervalPlanovace.Testovaci10, DateTime.Now.AddSeconds(10), 2, "KontrolaSystemu2", null);
        }
        public void odeber(string nazev)
        {
            PlanovacManager.Instance.OdeberAkci( nazev);
            
        }
        
        public static void TestHandler()
        {

            Console.WriteLine("TEST5");
        }
        public static void TestHandler2()
        {

            Console.WriteLine("TEST10");
        }

    }

    public class PlanovacManager
    {
        private static PlanovacManager _instance = new PlanovacManager();
        public static PlanovacManager Instance { get { return _instance; } }

        /// <summary>
        /// Kept sorted by Start, so index 0 is the next action due.
        /// </summary>
        private List<Akce> List = new List<Akce>();
        private readonly object Zamek = new object();
        private System.Threading.Thread Vlakno;

        /// <summary>
        /// Marks a wake-up caused by a pulse rather than by a due head; StartPlanovace clears it
        /// after each wake.
        /// </summary>
        private bool Prerusit;

        private PlanovacManager() { Vlakno = new System.Threading.Thread(StartPlanovace); }
        public void PridejAkci(Delegate deleg, IntervalPlanovace interval, DateTime zacatek, int id, string nazev, object[] parametry)
        {
            Akce akce;
            if (interval == IntervalPlanovace.Jednorazove)
            {
                akce = new JednorazovaAkce { ID = id, Nazev = nazev, Start = zacatek, Del = deleg, IntervalOpakovani = interval, Parametry = parametry };
            }
            else
            {
                akce = new OpakovatelnaAkce { ID = id, Nazev = nazev, Start = zacatek, Del = deleg, IntervalOpakovani = interval, Parametry = parametry };
            }
            NovaAkce(akce);
          

        }

        private void NovaAkce(Akce akce)
        {
            lock (Zamek)
            {
                // A due action runs at once on the caller's thread inside the lock; a repeating
                // one re-enters this method, which the reentrant lock allows.
                if (akce.Start <= DateTime.Now)
                {
                    ProvedAkci(akce);
                    return;
                }

                List.Add(akce);
                if (!Vlakno.IsAlive)
                {
                    // A finished thread cannot be restarted, so a fresh one replaces it.
                    if (Vlakno.ThreadState != System.Threading.ThreadState.Unstarted)
                        Vlakno = new System.Threading.Thread(StartPlanovace);
                    Vlakno.Start();
                }

                // List[0] is still the old head, because the new action was appended; on a
                // previously empty list it is the action itself, and the test is false.
                if (List.Count > 0 && akce.Start < List[0].Start)
                {
                    List = List.OrderBy(j => j.Start).ToList();
                    Prerusit = true;
                    System.Threading.Monitor.PulseAll(Zamek);
                }
                else
                {
                    List = List.OrderBy(j => j.Start).ToList();
                }



            }
        }
        public void OdeberAkci(string name)
        {
            lock (Zamek)
            {
                // Single requires exactly one match by name and throws otherwise.
                if (String.Compare(List[0].Nazev, name, StringComparison.Ordinal) != 0)
                {
                    Akce hodnota = List.Single(j => String.Compare(j.Nazev, name, StringComparison.Ordinal) == 0);
                    List.Remove(hodnota);
                }
                else
                {
                    // The worker may be waiting for this head, so it is woken and told not to run.
                    Prerusit = true;
                    List.RemoveAt(0);
                    System.Threading.Monitor.PulseAll(Zamek);
                }
                
            }
        }

        private long ZiskejInterval(IntervalPlanovace interval, DateTime start)
        {
       
            if (interval == IntervalPlanovace.Testovaci10)
            {
                return 10000;
            }
            if (interval == IntervalPlanovace.Testovaci5)
            {
                return 5000;
            }
            
            // Example: Denni gives 86,400,000 ms, and Mesicni from a February start in a leap year
            // gives 29 days, or 2,505,600,000 ms.
            long den = TimeSpan.MillisecondsPerDay;
            if (interval == IntervalPlanovace.Denni)
            {
                return den;
            }
            if (interval == IntervalPlanovace.Tydenni)
            {
                return den * 7;
            }
            if (interval == IntervalPlanovace.Mesicni)
            {
                return den * DateTime.DaysInMonth(start.Year, start.Month);
            }

            return den * (DateTime.IsLeapYear(start.Year) ? 366 : 365);
        }


        public void StartPlanovace()
        {
            // True only before the first wait, when an overdue head waits for a pulse; later
            // passes use a zero wait and run an overdue head at once.
            bool PrvniProved = true;
            lock (Zamek) //seznam cte i meni jen ten, kdo drzi zamek
            while (List.Count > 0)
            {
                var cas = List[0].Start - DateTime.Now;
                bool dlouhe = cas.TotalMilliseconds > int.MaxValue; //Monitor.Wait nepocka dele nez Int32.MaxValue ms
                if (dlouhe) cas = TimeSpan.FromMilliseconds(int.MaxValue);
                lock (Zamek)
                {
                    // Wait releases the lock despite the nested lock, letting other threads change
                    // the list; a timeout without a pulse means the head is due.
                    System.Threading.Monitor.Wait(Zamek, cas.TotalSeconds > 0 ? cas : PrvniProved ? TimeSpan.FromMilliseconds(-1) : TimeSpan.Zero);
                    PrvniProved = List.Count == 0;
                    if (!PrvniProved)
                    {
                        // After a pulse or a clamped long wait nothing runs, and the loop
                        // recomputes the wait.
                        if (!Prerusit && !dlouhe)
                        {
                            try
                            {
                                ProvedAkci();
                            }
                            catch (Exception e)
                            {
                                // GetBaseException unwraps the TargetInvocationException from
                                // DynamicInvoke, so the handler's own message is printed.
                                Console.Error.WriteLine("Akce neprobehla: " + e.GetBaseException().Message);
                            }
                           
                        }
                        Prerusit = false;
                    }

                }

            }
        }
        private void ProvedAkci(Akce job = null)
        {
            // Without an argument the due head is taken off the list; NovaAkce passes an action
            // that was never listed.
            if (job == null)
            {
                job = List[0];
                List.RemoveAt(0);
            }
            try
            {
                job.ProvedAkci();
            }
            finally //opakovana akce zustane naplanovana, i kdyz selze
            {
                if (job.Opakovat())
                {
                    // The next start follows the planned start, not the finish time; if it is
                    // already past, NovaAkce runs it again at once.
                    job.Start = job.Start.AddMilliseconds(ZiskejInterval(job.IntervalOpakovani, job.Start));
                    NovaAkce(job);
                }
            }
        }
    }
}
