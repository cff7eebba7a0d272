/*
 * Demo entry point that schedules the two test actions, waits 30 seconds, then removes the
 * five-second one.
 */
namespace Planovac
{
    public delegate void Del();

    class Program
    {

    static void Main(string[] args)
        {
            Planovac test = new Planovac();
            test.InitSheduler();
            System.Threading.Thread.Sleep(30000); 
            test.odeber("KontrolaSystemu");
        }
       
           
        
    }
}
