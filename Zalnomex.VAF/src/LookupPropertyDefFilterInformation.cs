/*
 * Ties a lookup property alias to a target property alias, with a condition on whether the lookup
 * is empty.
 */
namespace Zalnomex.VAF
{
    public class LookupPropertyDefFilterInformation
    {
        public string LookupPropertyAlias { get; private set; }

        public string TargetPropertyAlias { get; private set; }

        public FilterCondition Condition { get; private set; }

        /// <summary>
        /// Members start at 1, so the zero default left by the protected constructor is not a named
        /// condition.
        /// </summary>
        public enum FilterCondition
        {
            LookupIsEmpty = 1,
            LookupIsNotEmpty = 2
        }
        public LookupPropertyDefFilterInformation(string lookupAlias, string targetPropertyAlias, FilterCondition condition)
        {
            LookupPropertyAlias = lookupAlias;
            TargetPropertyAlias = targetPropertyAlias;
            Condition = condition;
        }

        protected LookupPropertyDefFilterInformation()
        {
        }
    }
}
