namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// System-wide feature flag constants.
    /// </summary>
    public static class FeatureFlags
    {
        /// <summary>Stripe payment processing enabled.</summary>
        public const string StripePayments = "StripePayments";

        /// <summary>Subscription plan quota enforcement enabled.</summary>
        public const string QuotaEnforcement = "QuotaEnforcement";

        /// <summary>Social/Google login enabled.</summary>
        public const string SocialLogin = "SocialLogin";

        /// <summary>Full Application (NGT) Access Enabled</summary>
        public const string FullApplicationAccess = "FullApplicationAccess";

        /// <summary>Vision demo debug panel enabled.</summary>
        public const string VisionDemoDebug = "VisionDemoDebug";

        /// <summary>Prototype matching and recommendations enabled.</summary>
        public const string PrototypeMatching = "PrototypeMatching";

        /// <summary>Marketplace feature enabled.</summary>
        public const string Marketplace = "Marketplace";

        /// <summary>Settlement accrual and revenue share management.</summary>
        public const string SettlementAccrual = "SettlementAccrual";

        /// <summary>Settlement ledger for payment processing and disputes.</summary>
        public const string SettlementLedger = "SettlementLedger";

        /// <summary>Economic demand forecasting engine (<c>/economic-engine</c>).</summary>
        public const string DemandEngine = "DemandEngine";

        /// <summary>Pearl causal inference — do-calculus and counterfactual ETA what-if.</summary>
        public const string CausalEngine = "CausalEngine";

        /// <summary>ChangeEngine — Harness-Evolver-governed allocator parameter search.</summary>
        public const string HarnessEvolver = "HarnessEvolver";

        /// <summary>TrackCondition — block-level condition derived from dispatcher overrides and hazards.</summary>
        public const string TrackConditionDerivation = "TrackConditionDerivation";

        /// <summary>Driver workspace usage telemetry.</summary>
        public const string DriverUsageTelemetry = "DriverUsageTelemetry";
    }
}
