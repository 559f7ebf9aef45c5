/*
 * Data holders for subscription records and for a wrapper object whose subscriptions list holds
 * them. Unknown JSON keys are ignored, and absent times stay null.
 */
using System;
using System.Collections.Generic;

namespace APIServiceClient.WebAPI
{
    public class TKSubscription
    {
        public string id { get; set; }
        public string productId { get; set; }
        public string level { get; set; }
        /// <summary>
        /// Nullable, so an absent or null JSON time leaves the value null instead of
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? startTime { get; set; }
        public DateTime? endTime { get; set; }
        public string allaniaOrganisationId { get; set; }
        public string origin { get; set; }
        public string mivinixGroupId { get; set; }
    }

    public class TKSubscriptions
    {
        public List<TKSubscription> subscriptions { get; set; }
    }
}
