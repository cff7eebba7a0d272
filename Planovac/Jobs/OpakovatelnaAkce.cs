/*
 * Repeating action whose start moves forward one interval after each run.
 */
namespace Planovac.Jobs
{
    class OpakovatelnaAkce : Akce
    {
        public override bool Opakovat()
        {
            return true;
        }
    }
}
