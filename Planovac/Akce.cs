/*
 * Models a scheduled action as a delegate with its arguments, a start time and a repeat interval.
 * Subclasses tell the scheduler through Opakovat whether to reschedule it.
 */
using System;

namespace Planovac
{
    public enum IntervalPlanovace{
        
        Jednorazove,
        Denni,
        Tydenni,
        Mesicni,
        Rocni,
        Testovaci10,
        Testovaci5
       
    }
    public abstract class Akce
    {
        public int ID;
        public string Nazev { get; set; }
        public DateTime Start {get; set;}
        public IntervalPlanovace IntervalOpakovani { get; set; }
        public Delegate Del { get; set;}
        public Object[] Parametry { get; set; }
        public abstract bool Opakovat();
        public void ProvedAkci()
        {
            // Arguments are matched to the delegate only at run time.
            Del.DynamicInvoke(Parametry);
        }
    }
}
