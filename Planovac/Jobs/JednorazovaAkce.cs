/*
 * One-shot action, which the scheduler drops after it runs.
 */
namespace Planovac.Jobs
{
    class JednorazovaAkce : Akce
    {
        public override bool Opakovat()
        {
            return false;
        }

    }
}
