/*
 * A plain data record for a fundraising goal, read from and written to JSON using the camelCase
 * names given in its attributes. The three computed properties are derived from the two amounts
 * and are left out of serialization.
 */
using System;
using System.Text.Json.Serialization;

namespace EvnoRex
{
    /// <summary>
    /// Информация о донатах и прогрессе сбора средств
    /// </summary>
    public class DonationInfo
    {
        [JsonPropertyName("targetAmount")]
        public decimal TargetAmount { get; set; }

        [JsonPropertyName("currentAmount")]
        public decimal CurrentAmount { get; set; }

        [JsonPropertyName("currency")]
        public string Currency { get; set; } = "RUB";

        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; } = true;

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyName("donationUrl")]
        public string DonationUrl { get; set; } = "";

        /// <summary>
        /// Процент выполнения цели
        /// </summary>
        [JsonIgnore]
        public decimal ProgressPercentage => TargetAmount > 0 ? (CurrentAmount / TargetAmount) * 100 : 0;

        /// <summary>
        /// Оставшаяся сумма для достижения цели
        /// </summary>
        [JsonIgnore]
        public decimal RemainingAmount => TargetAmount - CurrentAmount;

        /// <summary>
        /// Цель достигнута?
        /// </summary>
        [JsonIgnore]
        public bool IsCompleted => CurrentAmount >= TargetAmount;
    }
}
