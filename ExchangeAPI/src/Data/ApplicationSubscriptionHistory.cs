/*
 * Holds one subscription-history record for JSON output under camelCase names. It is built either
 * empty or by copying a Betfair API-NG SubscriptionHistory, turning that record's nullable dates
 * and string status into plain DateTime and enum values.
 */
using Newtonsoft.Json;
using System;

namespace ExchangeAPI.Data
{
    public class ApplicationSubscriptionHistory
    {
        public ApplicationSubscriptionHistory()
        {
        }

        public ApplicationSubscriptionHistory(Betfair_API_NG.TO.SubscriptionHistory history)
        {
            SubscriptionToken = history.SubscriptionToken;
            // Each missing date becomes default(DateTime), which is DateTime.MinValue, so readers
            // cannot tell an absent date from that value.
            ExpiryDateTime = history.ExpiryDateTime ?? default;
            ExpiredDateTime = history.ExpiredDateTime ?? default;
            CreatedDateTime = history.CreatedDateTime ?? default;
            ActivationDateTime = history.ActivationDateTime ?? default;
            CancellationDateTime = history.CancellationDateTime ?? default;
            // TryParse is case-sensitive here and its bool result is ignored. An unmatched or null
            // status leaves status at the enum's zero value instead of throwing.
            Enum.TryParse(history.SubscriptionStatus, out SubscriptionStatus status);
            Status = status;
            ClientReference = history.ClientReference;
        }

        [JsonProperty(PropertyName = "subscriptionToken")]
        public string SubscriptionToken { get; set; }

        [JsonProperty(PropertyName = "expiryDateTime")]
        public DateTime ExpiryDateTime { get; set; }

        [JsonProperty(PropertyName = "expiredDateTime")]
        public DateTime ExpiredDateTime { get; set; }

        [JsonProperty(PropertyName = "createdDateTime")]
        public DateTime CreatedDateTime { get; set; }

        [JsonProperty(PropertyName = "activationDateTime")]
        public DateTime ActivationDateTime { get; set; }

        [JsonProperty(PropertyName = "cancellationDateTime")]
        public DateTime CancellationDateTime { get; set; }

        [JsonProperty(PropertyName = "subscriptionStatus")]
        public SubscriptionStatus Status { get; set; }

        [JsonProperty(PropertyName = "clientReference")]
        public string ClientReference { get; set; }
    }
}
