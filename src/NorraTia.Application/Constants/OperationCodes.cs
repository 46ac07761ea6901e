/*
 * Holds the string codes, grouped by product area, that name each metered operation for the credit
 * meter. Every value equals its field name except the five NPC_EVOLVE_* constants, whose values
 * start with OP_, and no two constants share a value. Being const, each value is copied into
 * calling assemblies at compile time, so changing one needs those callers rebuilt, and a stored or
 * logged code keeps its old string until then.
 */
namespace NorraTia.Application.Constants;

/// <summary>
/// Stable string codes for operations consumable by the universal
/// AI Credit Meter. Codes MUST match the values used by
/// <c>ICreditConsumptionService.ConsumeAsync</c> callers and the seed
/// data in CreditPricing.cs. Renaming a code breaks M19 attribution.
///
/// Convention:
///   [AREA]_[VERB]  e.g. AI_PHOTO_SCAN, MODEL3D_GENERATE, DOC_INS_SINGLE
/// </summary>
public static class OperationCodes
{
    // ── AI MAESTRO (ai-maestro) ─────────────────────────────────────
    public const string AI_PHOTO_SCAN = "AI_PHOTO_SCAN";
    /// <summary>
    /// Codes are matched as exact strings, so AI_BATCH_SCAN and AI_PHOTO_SCAN are unrelated codes
    /// despite the shared AI_ prefix.
    /// </summary>
    public const string AI_BATCH_SCAN = "AI_BATCH_SCAN";
    public const string AI_CONDITION = "AI_CONDITION";
    public const string AI_PROTOTYPE = "AI_PROTOTYPE";
    public const string AI_BOX_RECEIPT = "AI_BOX_RECEIPT";
    public const string AI_DUPLICATE = "AI_DUPLICATE";

    // ── DIGITAL PRESENCE PRO (dpp) ──────────────────────────────────
    public const string DPP_CAMPAIGN_CREATE = "DPP_CAMPAIGN_CREATE";
    /// <summary>
    /// DPP codes take a three-part DPP_[GROUP]_[VERB] form (CAMPAIGN, CONNECT, AI, BRANDKIT,
    /// REPORT); DPP_ATTRIBUTION has no verb part.
    /// </summary>
    public const string DPP_CAMPAIGN_PUBLISH = "DPP_CAMPAIGN_PUBLISH";
    public const string DPP_CAMPAIGN_SYNC = "DPP_CAMPAIGN_SYNC";
    public const string DPP_CAMPAIGN_DUPLICATE = "DPP_CAMPAIGN_DUPLICATE";
    /// <summary>
    /// There is one CONNECT code per platform and no shared DPP_CONNECT value, so callers must pass
    /// the code for the platform being connected.
    /// </summary>
    public const string DPP_CONNECT_META = "DPP_CONNECT_META";
    public const string DPP_CONNECT_GOOGLE = "DPP_CONNECT_GOOGLE";
    public const string DPP_CONNECT_REDDIT = "DPP_CONNECT_REDDIT";
    public const string DPP_CONNECT_LINKEDIN = "DPP_CONNECT_LINKEDIN";
    public const string DPP_CONNECT_YOUTUBE = "DPP_CONNECT_YOUTUBE";
    public const string DPP_CONNECT_TWITTER = "DPP_CONNECT_TWITTER";
    public const string DPP_CONNECT_PINTEREST = "DPP_CONNECT_PINTEREST";
    public const string DPP_CONNECT_TIKTOK = "DPP_CONNECT_TIKTOK";
    /// <summary>
    /// DPP_AI_* codes are separate from the AI_* group above; DPP_AI_IMAGE and AI_PHOTO_SCAN never
    /// match each other.
    /// </summary>
    public const string DPP_AI_IMAGE = "DPP_AI_IMAGE";
    public const string DPP_AI_VIDEO_AVATAR = "DPP_AI_VIDEO_AVATAR";
    public const string DPP_AI_VIDEO_URL = "DPP_AI_VIDEO_URL";
    public const string DPP_AI_VIDEO_SHORTS = "DPP_AI_VIDEO_SHORTS";
    public const string DPP_AI_COPY = "DPP_AI_COPY";
    public const string DPP_AI_SCRIPT = "DPP_AI_SCRIPT";
    public const string DPP_AI_CROP = "DPP_AI_CROP";
    public const string DPP_AI_TTS = "DPP_AI_TTS";
    public const string DPP_BRANDKIT_UPLOAD = "DPP_BRANDKIT_UPLOAD";
    public const string DPP_BRANDKIT_EXPORT = "DPP_BRANDKIT_EXPORT";
    public const string DPP_BRANDKIT_PORTAL = "DPP_BRANDKIT_PORTAL";
    public const string DPP_REPORT_GENERATE = "DPP_REPORT_GENERATE";
    public const string DPP_REPORT_SCHEDULE = "DPP_REPORT_SCHEDULE";
    public const string DPP_ATTRIBUTION = "DPP_ATTRIBUTION";

    // ── 3D MODELS ───────────────────────────────────────────────────
    public const string MODEL3D_GENERATE = "MODEL3D_GENERATE";

    // ── VALUATION ───────────────────────────────────────────────────
    public const string VAL_CALCULATE = "VAL_CALCULATE";
    /// <summary>
    /// VAL_RECALC is its own string, so a recalculation is consumed under a different code from
    /// VAL_CALCULATE.
    /// </summary>
    public const string VAL_RECALC = "VAL_RECALC";
    public const string VAL_AUTOMATED = "VAL_AUTOMATED";
    public const string VAL_COMPARABLES = "VAL_COMPARABLES";
    public const string VAL_PREDICTION = "VAL_PREDICTION";

    // ── DOCUMENTS ───────────────────────────────────────────────────
    public const string DOC_INS_SINGLE = "DOC_INS_SINGLE";
    /// <summary>
    /// Insurance documents split into SINGLE, FULL and CERT variants, each a separate code.
    /// </summary>
    public const string DOC_INS_FULL = "DOC_INS_FULL";
    public const string DOC_INS_CERT = "DOC_INS_CERT";
    public const string DOC_VAL_REPORT = "DOC_VAL_REPORT";
    public const string DOC_SUMMARY = "DOC_SUMMARY";
    public const string DOC_ACTIVITY = "DOC_ACTIVITY";
    public const string DOC_BATCH_PDF = "DOC_BATCH_PDF";
    public const string DOC_INV_LIST = "DOC_INV_LIST";
    public const string DOC_ITEM_PDF = "DOC_ITEM_PDF";
    public const string DOC_INV_PDF = "DOC_INV_PDF";

    // ── EXPORT ──────────────────────────────────────────────────────
    public const string EXP_CSV = "EXP_CSV";
    /// <summary>
    /// EXP_JMRI_FULL is a distinct string, not EXP_JMRI with a modifier, so both need their own
    /// matching entries.
    /// </summary>
    public const string EXP_JMRI = "EXP_JMRI";
    public const string EXP_JSON = "EXP_JSON";
    public const string EXP_PHOTO_META = "EXP_PHOTO_META";
    public const string EXP_JMRI_FULL = "EXP_JMRI_FULL";
    public const string EXP_GDPR = "EXP_GDPR";

    // ── IMPORT ──────────────────────────────────────────────────────
    public const string IMP_CSV = "IMP_CSV";
    /// <summary>
    /// Import codes reuse some export format names under the IMP_ prefix; IMP_CSV and EXP_CSV are
    /// different codes.
    /// </summary>
    public const string IMP_JMRI = "IMP_JMRI";
    public const string IMP_TC = "IMP_TC";
    public const string IMP_WISHLIST = "IMP_WISHLIST";
    public const string IMP_HISTORY = "IMP_HISTORY";

    // ── QR CODES ────────────────────────────────────────────────────
    public const string QR_SINGLE = "QR_SINGLE";
    public const string QR_BULK = "QR_BULK";

    // ── MARKETPLACE ─────────────────────────────────────────────────
    public const string MKT_CREATE = "MKT_CREATE";
    /// <summary>
    /// Marketplace actions each get an MKT_ code; MKT_BID and MKT_OFFER are separate strings.
    /// </summary>
    public const string MKT_AUCTION = "MKT_AUCTION";
    public const string MKT_FEATURED = "MKT_FEATURED";
    public const string MKT_BUMP = "MKT_BUMP";
    public const string MKT_OFFER = "MKT_OFFER";
    public const string MKT_BID = "MKT_BID";
    public const string MKT_PURCHASE = "MKT_PURCHASE";

    // ── WISHLIST ────────────────────────────────────────────────────
    public const string WISH_RECO = "WISH_RECO";
    /// <summary>
    /// WISH_RECO and WISH_REAL_RECO differ only by the REAL segment, so each must be matched
    /// exactly.
    /// </summary>
    public const string WISH_REAL_RECO = "WISH_REAL_RECO";
    public const string WISH_PRICE = "WISH_PRICE";
    public const string WISH_CONVERT = "WISH_CONVERT";

    // ── HISTORY ─────────────────────────────────────────────────────
    public const string HIST_ENRICH = "HIST_ENRICH";
    /// <summary>
    /// HIST_WIRE and SOC_WIRE share the WIRE part but differ in prefix, so each area has its own
    /// code.
    /// </summary>
    public const string HIST_GENERATE = "HIST_GENERATE";
    public const string HIST_WIRE = "HIST_WIRE";

    // ── OPERATIONS PRO ──────────────────────────────────────────────
    public const string OPS_PUZZLE = "OPS_PUZZLE";
    public const string OPS_SESSION = "OPS_SESSION";
    public const string OPS_CARGO = "OPS_CARGO";
    public const string OPS_SWITCHLIST = "OPS_SWITCHLIST";

    // ── AI EXTERNAL PRO ─────────────────────────────────────────────
    public const string NPC_MESSAGE = "NPC_MESSAGE";
    /// <summary>
    /// Codes under the AI EXTERNAL PRO heading use the NPC_ prefix rather than one taken from the
    /// heading.
    /// </summary>
    public const string NPC_DISPATCHER = "NPC_DISPATCHER";
    public const string NPC_YARDMASTER = "NPC_YARDMASTER";
    public const string NPC_CREW = "NPC_CREW";
    public const string NPC_SUPPORT = "NPC_SUPPORT";
    public const string NPC_SESSION_START = "NPC_SESSION_START";
    public const string NPC_DECISION = "NPC_DECISION";
    /// <summary>
    /// From here on the value adds an OP_ prefix that the field name lacks: NPC_EVOLVE_PROMPT holds
    /// "OP_NPC_EVOLVE_PROMPT", so stored codes read OP_NPC_EVOLVE_* and lookups must use the
    /// constant, not its field name.
    /// </summary>
    public const string NPC_EVOLVE_PROMPT = "OP_NPC_EVOLVE_PROMPT";
    public const string NPC_EVOLVE_SUBAGENTS = "OP_NPC_EVOLVE_SUBAGENTS";
    public const string NPC_EVOLVE_SKILLS = "OP_NPC_EVOLVE_SKILLS";
    public const string NPC_EVOLVE_MEMORY = "OP_NPC_EVOLVE_MEMORY";
    public const string NPC_EVOLVE_SESSION = "OP_NPC_EVOLVE_SESSION";

    // ── TRAIN MASTER PRO ────────────────────────────────────────────
    public const string TRM_AUTOTRAIN = "TRM_AUTOTRAIN";
    /// <summary>
    /// TRM_DISPATCHER and NPC_DISPATCHER are distinct codes in separate areas.
    /// </summary>
    public const string TRM_DISPATCHER = "TRM_DISPATCHER";
    public const string TRM_LAYOUT_SYNC = "TRM_LAYOUT_SYNC";
    public const string TRM_SIGNAL = "TRM_SIGNAL";
    public const string TRM_SCHEDULE = "TRM_SCHEDULE";
    public const string TRM_CONSIST = "TRM_CONSIST";

    // ── SOCIAL HUB ──────────────────────────────────────────────────
    public const string SOC_WIRE = "SOC_WIRE";
    /// <summary>
    /// SOC_SIGNAL and TRM_SIGNAL likewise differ only by prefix and never match each other.
    /// </summary>
    public const string SOC_SIGNAL = "SOC_SIGNAL";
    public const string SOC_CONNECT = "SOC_CONNECT";
    public const string SOC_ROUTE = "SOC_ROUTE";
    public const string SOC_PLATFORM = "SOC_PLATFORM";
    public const string SOC_CHAT = "SOC_CHAT";
    public const string SOC_CLUB_CHAT = "SOC_CLUB_CHAT";

    // ── DEVELOPER ───────────────────────────────────────────────────
    public const string API_READ = "API_READ";
    /// <summary>
    /// Developer API codes are split by access kind: read, write and AI.
    /// </summary>
    public const string API_WRITE = "API_WRITE";
    public const string API_AI = "API_AI";

    // ── CLUB MEMBERSHIP ─────────────────────────────────────────────
    public const string CLUB_INVITE = "CLUB_INVITE";
    public const string CLUB_COMMITTEE = "CLUB_COMMITTEE";

    // ── INVENTORY (catch-all) ───────────────────────────────────────
    public const string INV_CREATE = "INV_CREATE";
    /// <summary>
    /// The heading marks this group as a catch-all; PROTO_IMPORT sits here even though it lacks the
    /// INV_ prefix.
    /// </summary>
    public const string INV_UPDATE = "INV_UPDATE";
    public const string INV_DELETE = "INV_DELETE";
    public const string INV_PHOTO = "INV_PHOTO";
    public const string PROTO_IMPORT = "PROTO_IMPORT";

    // ── FEEDBACK & LOAN & EVENTS ────────────────────────────────────
    public const string FEEDBACK_SUBMIT = "FEEDBACK_SUBMIT";
    /// <summary>
    /// LOAN_CREATE and EVENT_CREATE share one heading with FEEDBACK_SUBMIT, but each keeps its own
    /// prefix.
    /// </summary>
    public const string LOAN_CREATE = "LOAN_CREATE";
    public const string EVENT_CREATE = "EVENT_CREATE";
}
