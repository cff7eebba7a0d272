/*
 * Exercises the scheduler singleton PlanovacManager.Instance by registering actions that bump a
 * per-test counter, then sleeping and checking how many times they ran, so every assertion depends
 * on wall-clock timing. Start times in the past check catch-up runs done during the add itself,
 * and future ones check timed runs. Each test that leaves a repeating action behind removes it by
 * name so it cannot fire into later tests. Parallel runs are turned off because all tests share
 * the singleton and two of them swap Console streams.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Planovac;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testy
{
    public class PlanovacTesty
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so the count starts at zero every time;
        /// Interlocked keeps increments from whatever thread runs the action from being lost.
        /// </summary>
        private int _pocet;
        private void Pocitej() { Interlocked.Increment(ref _pocet); }

        private void Pridej(IntervalPlanovace interval, DateTime zacatek, string nazev)
        {
            // Registers Pocitej under the given name; the last two arguments are the same for
            // every test here.
            PlanovacManager.Instance.PridejAkci(new Action(Pocitej), interval, zacatek, 1, nazev, null);
        }

        [Fact]
        public void Start_Test5KazdychPetSekundAzDoOdebrani_Test10Dale()
        {
            var vystup = new StringWriter();
            var puvodni = Console.Out;
            // The synchronized wrapper serializes writes coming from any thread into the shared
            // buffer.
            Console.SetOut(TextWriter.Synchronized(vystup));
            try
            {
                var planovac = new Planovac.Planovac();
                planovac.InitSheduler();
                // 5.5 s is half a second past the first five-second point, by which only TEST5 may
                // have been printed.
                Thread.Sleep(5500);
                Assert.Equal("TEST5", vystup.ToString().Trim());
                // With KontrolaSystemu gone, the next 5 s window, ending near 10.5 s, must add
                // TEST10 and no second TEST5.
                planovac.odeber("KontrolaSystemu");
                Thread.Sleep(5000);
                Assert.Equal(new[] { "TEST5", "TEST10" }, vystup.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
                // Removing the ten-second entry too keeps it from writing into later tests'
                // output.
                planovac.odeber("KontrolaSystemu2");
            }
            finally
            {
                Console.SetOut(puvodni);
            }
        }

        [Fact]
        public void Jednorazova_ProbehneJednouVcasNeboHnedKdyzZacatekMinul()
        {
            // A start one second in the past must run once before PridejAkci returns, since the
            // count is checked right after.
            Pridej(IntervalPlanovace.Jednorazove, DateTime.Now.AddSeconds(-1), "minula");
            Assert.Equal(1, _pocet);
            // A future start must not run during the add, only about 300 ms later, within the 1 s
            // sleep.
            Pridej(IntervalPlanovace.Jednorazove, DateTime.Now.AddMilliseconds(300), "budouci");
            Assert.Equal(1, _pocet);
            Thread.Sleep(1000);
            Assert.Equal(2, _pocet);
        }

        [Fact]
        public void Opakovana_DohoniZmeskaneAPakBeziPoIntervalu()
        {
            // Start 4.5 s ago: the missed run happens during the add (count 1) and the next one is
            // due 0.5 s from now, so after 1 s the count is 2.
            Pridej(IntervalPlanovace.Testovaci5, DateTime.Now.AddSeconds(-4.5), "opakovana");
            Assert.Equal(1, _pocet);
            Thread.Sleep(1000);
            Assert.Equal(2, _pocet);
            PlanovacManager.Instance.OdeberAkci("opakovana");
        }

        [Theory]
        [InlineData(IntervalPlanovace.Testovaci5)]
        [InlineData(IntervalPlanovace.Testovaci10)]
        [InlineData(IntervalPlanovace.Denni)]
        [InlineData(IntervalPlanovace.Tydenni)]
        [InlineData(IntervalPlanovace.Mesicni)]
        [InlineData(IntervalPlanovace.Rocni)]
        public void Interval_KazdyDruhDohoniTriZmeskaneBehy(IntervalPlanovace interval)
        {
            var ted = DateTime.Now;
            // Each start is chosen so exactly three due points lie in the past: 5 s from -12 s
            // gives -12, -7, -2; 10 s from -25 s gives -25, -15, -5; daily from -2.5 days gives
            // -2.5, -1.5, -0.5; weekly from -20 days gives -20, -13, -6; monthly from the first of
            // the month two months back gives three firsts; yearly from January 1 two years back
            // gives three New Years.
            var zacatek = interval switch
            {
                IntervalPlanovace.Testovaci5 => ted.AddSeconds(-12),
                IntervalPlanovace.Testovaci10 => ted.AddSeconds(-25),
                IntervalPlanovace.Denni => ted.AddDays(-2.5),
                IntervalPlanovace.Tydenni => ted.AddDays(-20),
                IntervalPlanovace.Mesicni => new DateTime(ted.Year, ted.Month, 1).AddMonths(-2),
                _ => new DateTime(ted.Year - 2, 1, 1)
            };
            Pridej(interval, zacatek, "interval");
            Assert.Equal(3, _pocet);
            PlanovacManager.Instance.OdeberAkci("interval");
        }

        [Fact]
        public void Odebrani_PrvniIPozdejsiAkceUzNeprobehnou()
        {
            // Both actions are still in the future when removed, one through the manager and one
            // through a fresh Planovac instance, and neither may run afterwards.
            Pridej(IntervalPlanovace.Testovaci5, DateTime.Now.AddMilliseconds(500), "prvni");
            Pridej(IntervalPlanovace.Testovaci5, DateTime.Now.AddMilliseconds(700), "pozdejsi");
            PlanovacManager.Instance.OdeberAkci("pozdejsi");
            new Planovac.Planovac().odeber("prvni");
            Thread.Sleep(1000);
            Assert.Equal(0, _pocet);
        }

        [Fact]
        public void Vyjimka_NahlasiSeAOpakovanaAkceZustaneNaplanovana()
        {
            var chyby = new StringWriter();
            var puvodni = Console.Error;
            Console.SetError(TextWriter.Synchronized(chyby));
            try
            {
                // The action counts before throwing, so the count shows how many times it was
                // invoked even though each call fails.
                var akce = new Action(() => { Pocitej(); throw new InvalidOperationException("porucha"); });
                // The catch-up run during the add fails and its exception reaches the caller
                // wrapped in TargetInvocationException, yet the action stays scheduled.
                Assert.Throws<TargetInvocationException>(() => PlanovacManager.Instance.PridejAkci(akce, IntervalPlanovace.Testovaci5, DateTime.Now.AddSeconds(-4.7), 1, "chybna", null));
                // The next run is due about 0.3 s later; it must still happen (count 2) and its
                // failure must be reported on Console.Error.
                Thread.Sleep(700);
                Assert.Equal(2, _pocet);
                Assert.Contains("porucha", chyby.ToString());
                PlanovacManager.Instance.OdeberAkci("chybna");
            }
            finally
            {
                Console.SetError(puvodni);
            }
        }

        [Fact]
        public void DalekaAkce_ZustaneNaplanovanaAPlanovacZije()
        {
            // A monthly action 30 days ahead must not run within the half second, and it must
            // still be removable.
            Pridej(IntervalPlanovace.Mesicni, DateTime.Now.AddDays(30), "daleka");
            Thread.Sleep(500);
            PlanovacManager.Instance.OdeberAkci("daleka");
            Assert.Equal(0, _pocet);
        }
    }
}
