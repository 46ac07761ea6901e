/*
 * Builds the static catalogue of actions that this partial executor offers to the model. Each
 * entry pairs an action name, plain-English guidance on when to use it, and a JSON Schema object
 * for its arguments, serialized to a string. Names in "required" must be supplied; every other
 * property is optional. Arguments that must be item, train or locomotive IDs are marked with the
 * "uuid" string format. Several descriptions tell the model to reuse IDs returned by another
 * action, so those actions are meant to be called in sequence.
 */
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

public sealed partial class CaseyToolExecutor : ICaseyToolService
{
    private static IReadOnlyList<CaseyToolDefinition> BuildToolDefinitions() =>
    [
        new CaseyToolDefinition
        {
            // This is the first and most general inventory action. Every property is optional
            // (required is empty), so the model may call it with no filters at all. query is free
            // text, while scale and manufacturer are separate narrowing filters described only by
            // example values, not by an enum. Any scale string the model produces is therefore
            // schema-valid, not just the five listed. maxResults is an integer with no schema
            // bounds; "default 10, max 25" is guidance in the text for the model only.
            // get_item_details, update_item and save_photo all tell the model to take an item ID
            // from this action's results, so the name "search_inventory" is referenced inside
            // other descriptions. Renaming it here without updating those strings would leave them
            // pointing at an action that no longer exists.
            Name = "search_inventory",
            Description = "Search the user's model railroad inventory/collection. Use when the user asks about their items, wants to find something, or asks questions like 'how many HO locomotives do I have?' or 'show me my Athearn items'.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Natural language search term (e.g. 'Athearn HO boxcar', 'Union Pacific locomotives')" }, scale = new { type = "string", description = "Filter by scale (e.g. 'HO', 'N', 'O', 'G', 'Z')" }, manufacturer = new { type = "string", description = "Filter by manufacturer (e.g. 'Athearn', 'Kato', 'Bachmann')" }, maxResults = new { type = "integer", description = "Max results to return (default 10, max 25)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_item_details",
            Description = "Get detailed information about a specific inventory item by its ID. Use when the user asks for more details about a particular item from search results.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { itemId = new { type = "string", format = "uuid", description = "The unique ID of the inventory item" } }, required = new[] { "itemId" } })
        },
        new CaseyToolDefinition
        {
            Name = "get_collection_stats",
            Description = "Get comprehensive statistics about the user's entire collection including total items, breakdowns by type (locomotives, freight cars, passenger cars), top manufacturers, scales, railroads, total estimated value, and photo/layout counts. Use when the user asks about their collection overview, value, or composition.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_dashboard",
            Description = "Get the user's dashboard summary including total inventory count, total value, active marketplace listings, recent sales, monthly revenue, and recent activity. Use when the user asks about their dashboard, activity summary, or recent changes.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_layouts",
            Description = "Get the user's model railroad layouts including name, scale, status, and operations info. Use when the user asks about their layouts or physical railroad setups.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_wishlists",
            Description = "Get the user's wishlists with item counts and estimated values. Use when the user asks about items they want, their wishlist, or what they're looking for.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_main_line",
            Description = "Get the user's Telegraph feed (Main Line) — recent wires (posts) from the community. Use when the user asks about their feed, what's happening, recent posts, or Telegraph activity.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { maxResults = new { type = "integer", description = "Number of wires to return (default 15, max 30)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "send_wire",
            Description = "Post a new wire (message/post) to the user's Telegraph feed. Use when the user asks you to post something, share a thought, announce something, or says 'post a wire about...' or 'share this on Telegraph'.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { content = new { type = "string", description = "The wire content/message to post (max 2000 characters)" }, title = new { type = "string", description = "Optional title for the wire" } }, required = new[] { "content" } })
        },
        new CaseyToolDefinition
        {
            Name = "search_marketplace",
            Description = "Search the NorraTia marketplace for items for sale. Use when the user asks about buying items, what's available, marketplace listings, or wants to find specific items for sale.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search text (e.g. 'Athearn HO boxcar', 'N scale locomotive')" }, category = new { type = "string", @enum = new[] { "locomotives", "freight", "passenger", "caboose", "maintenance" }, description = "Filter by rolling stock category" }, scale = new { type = "string", description = "Filter by scale (e.g. 'HO', 'N', 'O')" }, condition = new { type = "string", description = "Filter by condition (e.g. 'Mint', 'Excellent', 'Good')" }, minPrice = new { type = "integer", description = "Minimum price in dollars" }, maxPrice = new { type = "integer", description = "Maximum price in dollars" }, sortBy = new { type = "string", @enum = new[] { "newest", "price_low", "price_high", "popular" }, description = "Sort order (default: newest)" }, maxResults = new { type = "integer", description = "Max results (default 10, max 25)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_my_listings",
            Description = "Get the user's own marketplace listings — items they have listed for sale. Use when the user asks about their listings, what they're selling, or listing status.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_maintenance_stats",
            Description = "Get maintenance dashboard statistics — total records, overdue count, schedule compliance, upcoming and completed maintenance. Use when the user asks about fleet health, maintenance status, or what needs attention.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_overdue_maintenance",
            Description = "Get items with overdue maintenance — rolling stock that needs attention now. Use when the user asks what's overdue, what needs servicing, or maintenance alerts.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_bad_orders",
            Description = "Get bad order reports — rolling stock with defects or needing repair. In railroad terms, a 'bad order' is a car pulled from service for defects. Use when the user asks about bad orders, defective cars, or items needing repair.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { status = new { type = "string", @enum = new[] { "active", "all" }, description = "Filter: 'active' (default) for open bad orders, 'all' for everything" }, maxResults = new { type = "integer", description = "Max results (default 20)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "list_trains",
            Description = "List all defined trains across layouts. Shows train names, types, DCC addresses, current speed/direction, and consist counts. Use when the user asks about their trains, consists, or what's running on the layout.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search term to filter trains by name, description, or type" }, sortBy = new { type = "string", @enum = new[] { "name", "dccaddress", "speed", "created" }, description = "Sort field (default: name)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_train_details",
            Description = "Get detailed information about a specific train including DCC address, speed, direction, consist info, schedule, and physical characteristics. Use when the user asks for details about a particular train from the list.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { trainId = new { type = "string", format = "uuid", description = "The unique ID of the train" } }, required = new[] { "trainId" } })
        },
        new CaseyToolDefinition
        {
            Name = "get_throttle_state",
            Description = "Get the current throttle state of a locomotive — speed, direction, DCC address, function states, odometer, and consist info. Use when the user asks about a locomotive's current status, speed, or what it's doing.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { locomotiveId = new { type = "string", format = "uuid", description = "The rolling stock ID of the locomotive" } }, required = new[] { "locomotiveId" } })
        },
        new CaseyToolDefinition
        {
            Name = "get_report_stats",
            Description = "Get comprehensive collection report statistics — total value, value changes, category breakdowns, condition summary, top valued items, and insurance value. Use when the user asks about collection value, reports, insurance estimates, analytics, or wants a financial overview of their collection.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { scale = new { type = "string", description = "Filter stats by scale (e.g. 'HO', 'N', 'O')" }, rollingStockType = new { type = "string", description = "Filter by rolling stock type" }, dateRangeDays = new { type = "integer", description = "Date range in days for comparison (default: 365)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_export_templates",
            Description = "Get available export templates — predefined column layouts for exporting inventory data to Excel, CSV, or PDF. Use when the user asks about exporting data, available formats, or how to get their data out.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "search_railroad_history",
            Description = "Search the railroad history archive for historical events — mergers, accidents, openings, closures, and milestones. Filter by era, railroad, country, or event type. Use when the user asks about railroad history, historical events, 'what happened when...', or wants to learn about a specific railroad's past.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search term (e.g. 'Golden Spike', 'Pennsy merger', 'Tehachapi Loop')" }, railroad = new { type = "string", description = "Filter by railroad name (e.g. 'Union Pacific', 'Santa Fe')" }, eventType = new { type = "string", description = "Filter by event type (e.g. 'Accident', 'Opening', 'Merger', 'Closure')" }, era = new { type = "string", @enum = new[] { "1800s", "1900-1950", "1950-2000", "2000+" }, description = "Filter by era" }, country = new { type = "string", description = "Filter by country (ISO 2-letter code, e.g. 'US', 'GB', 'DE')" }, fromYear = new { type = "integer", description = "Filter from year (inclusive)" }, toYear = new { type = "integer", description = "Filter to year (inclusive)" }, maxResults = new { type = "integer", description = "Max results (default 10)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "search_era_profile",
            Description = "Search the X1 ERA-PROFILES corpus for state-of-the-art operating practices, technology, equipment, regulations, communication, dispatch methods, financial systems, workforce, and notable historical milestones in a specific railroad era. Use when the user asks era-grounded questions ('what dispatch methods existed in the Transition era?', 'how did Modern-era PTC change operations?', 'what brakes did Early Steam locos have?'). The corpus covers 5 canonical eras per ADR-0122. Always prefer this over general knowledge for era-specific facts to avoid hallucination.",
            ParametersJson = JsonSerializer.Serialize(new
            {
                type = "object",
                properties = new
                {
                    query = new { type = "string", description = "Search query (e.g. 'air brake adoption', 'CTC dispatching', 'brakeman role', 'PTC mandate')" },
                    era = new { type = "string", @enum = new[] { "EarlySteam", "LateSteam", "Transition", "Modern", "Current" }, description = "Optional era filter — when set, restricts results to that era's research file. Eras: " + string.Join(", ", Enum.GetValues<RailroadEra>().Where(e => e <= RailroadEra.Current).Select(e => $"{e} ({e.GetYearRangeLabel("-")})")) + "." },
                    maxResults = new { type = "integer", description = "Max results (default 5, max 20)" }
                },
                required = new[] { "query" }
            })
        },
        new CaseyToolDefinition
        {
            Name = "get_today_in_history",
            Description = "Get railroad historical events that happened on today's date — 'This Day in Railroad History'. Highlights milestone anniversaries (25th, 50th, 100th). Use when the user asks 'what happened today', 'today in history', or wants daily history facts.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_training_progress",
            Description = "Get the user's RSP-U (NorraTia University) training progress — enrolled certifications, completed courses, recent modules, and overall advancement. Use when the user asks about their training, certifications, learning progress, or 'how am I doing in training'.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_certifications",
            Description = "Get available RSP-U certifications the user can enroll in — training courses, departments, difficulty levels, and enrollment status. Use when the user asks 'what can I learn', 'what certifications are available', or wants to explore training options.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { category = new { type = "string", @enum = new[] { "TrainingCenter", "University" }, description = "Filter by category" }, department = new { type = "string", description = "Filter by department" }, search = new { type = "string", description = "Search by name or description" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_knowledge_strength",
            Description = "Get the user's knowledge strength map — shows strong, fading, and weak areas across all training concepts. Identifies what needs review and what's mastered. Use when the user asks 'what should I study', 'what are my weak areas', 'what do I know well', or wants study recommendations.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_events",
            Description = "Get events for the user's organization/club — upcoming train shows, open houses, meetings, and community gatherings. Use when the user asks about events, 'what's coming up', 'any train shows', or club activities.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "search_forums",
            Description = "Search community forum threads — find discussions about DCC wiring, weathering, operations, layout design, and more. Use when the user asks about forum discussions, community threads, 'has anyone discussed...', or wants to find answers from the community.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search term (e.g. 'DCC wiring', 'weathering techniques', 'layout design')" }, tag = new { type = "string", description = "Filter by tag" }, filter = new { type = "string", @enum = new[] { "all", "unanswered" }, description = "Filter: 'all' (default) or 'unanswered' threads only" }, maxResults = new { type = "integer", description = "Max results (default 10)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_dpp_analytics",
            Description = "Get Digital Presence Platform analytics — social media performance, engagement rates, ad spend, impressions, and platform breakdown for the last 30 days. Use when the user asks about their social media performance, marketing analytics, 'how are my posts doing', or digital presence metrics.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_dpp_campaigns",
            Description = "Get DPP advertising campaigns — active and past campaigns with budgets, impressions, clicks, and click-through rates. Use when the user asks about their ad campaigns, marketing campaigns, 'how are my ads performing', or campaign status.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search campaigns by name" }, maxResults = new { type = "integer", description = "Max results (default 10)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "get_dpp_posts",
            Description = "Get DPP social media posts — scheduled, published, and draft posts with engagement metrics (impressions, likes, comments, shares). Use when the user asks about their social posts, 'what have I posted', scheduled content, or post performance.",
            ParametersJson = JsonSerializer.Serialize(new { type = "object", properties = new { query = new { type = "string", description = "Search posts by content" }, maxResults = new { type = "integer", description = "Max results (default 10)" } }, required = Array.Empty<string>() })
        },
        new CaseyToolDefinition
        {
            Name = "update_item",
            Description = "Update any field(s) on an inventory item. Supports identity, DCC/sound, technical specs, purchase info, condition, value, storage, collection management, and more. Pass only the fields you want to change — unchanged fields are preserved. Requires the item ID from a previous search_inventory or get_item_details result.",
            ParametersJson = JsonSerializer.Serialize(new
            {
                type = "object",
                properties = new Dictionary<string, object>
                {
                    ["itemId"] = new { type = "string", format = "uuid", description = "The ID of the inventory item to update (required)" },
                    ["name"] = new { type = "string", description = "Display name for the item" },
                    ["reportingMark"] = new { type = "string", description = "Railroad reporting mark (e.g., 'UP', 'BNSF', 'CSX')" },
                    ["roadName"] = new { type = "string", description = "Railroad/road name (e.g., 'Union Pacific', 'Burlington Northern')" },
                    ["roadNumber"] = new { type = "string", description = "Road number (e.g., '4014', '60062')" },
                    ["type"] = new { type = "string", description = "Item type: Locomotive, FreightCar, PassengerCar, Caboose, MOW, etc." },
                    ["notes"] = new { type = "string", description = "Free-text notes about the item" },
                    ["condition"] = new { type = "string", description = "Condition rating: Mint, Excellent, Good, Fair, Poor, ForParts" },
                    ["currentValue"] = new { type = "number", description = "Estimated current value in USD" },
                    ["publicDescription"] = new { type = "string", description = "Public-facing description visible to other users" },
                    ["storageLocation"] = new { type = "string", description = "Physical storage location (e.g., 'Shelf 3, Box B')" },
                    ["operationalStatus"] = new { type = "string", description = "Fleet status: Active, Stored, Maintenance, Retired" },
                    ["era"] = new { type = "string", description = "Railroad era (e.g., 'Steam Era', 'Transition Era', 'Modern')" },
                    ["scale"] = new { type = "string", description = "Model scale (e.g., 'HO', 'N', 'O', 'G', 'Z')" },
                    ["aarType"] = new { type = "string", description = "AAR car type classification (e.g., 'XM', 'PS-1', 'GP38-2')" },
                    ["class"] = new { type = "string", description = "Railroad class designation" },
                    ["color"] = new { type = "string", description = "Primary color/paint scheme (e.g., 'Tuscan Red', 'Armour Yellow')" },
                    ["wheelArrangement"] = new { type = "string", description = "Wheel arrangement (e.g., '4-8-4', '2-8-2', 'B-B', 'C-C')" },
                    ["length"] = new { type = "number", description = "Length in scale inches" },
                    ["width"] = new { type = "number", description = "Width in scale inches" },
                    ["height"] = new { type = "number", description = "Height in scale inches" },
                    ["weight"] = new { type = "number", description = "Weight in ounces" },
                    ["minimumRadius"] = new { type = "string", description = "Minimum track radius (e.g., '18 inches', '22 inches')" },
                    ["isWeathered"] = new { type = "boolean", description = "Whether the model has been weathered" },
                    ["hasDcc"] = new { type = "boolean", description = "Whether DCC decoder is installed" },
                    ["hasSound"] = new { type = "boolean", description = "Whether sound decoder is installed" },
                    ["dccAddress"] = new { type = "string", description = "DCC address (e.g., '4014')" },
                    ["powerType"] = new { type = "string", description = "Power type: DC, DCC, DCC with Sound, etc." },
                    ["decoderBrand"] = new { type = "string", description = "DCC decoder brand (e.g., 'SoundTraxx', 'ESU', 'Digitrax', 'NCE')" },
                    ["decoderManufacturer"] = new { type = "string", description = "Decoder manufacturer name" },
                    ["decoderModel"] = new { type = "string", description = "Decoder model name/number" },
                    ["couplerType"] = new { type = "string", description = "Coupler type (e.g., 'Kadee #5', 'Horn-hook', 'Knuckle')" },
                    ["truckType"] = new { type = "string", description = "Truck/bogie type (e.g., 'Bettendorf', 'Roller Bearing', 'Barber S-2')" },
                    ["manufacturer"] = new { type = "string", description = "Model manufacturer (e.g., 'Athearn', 'Kato', 'Bachmann')" },
                    ["modelNumber"] = new { type = "string", description = "Manufacturer model/catalog number" },
                    ["manufacturerSku"] = new { type = "string", description = "Manufacturer SKU" },
                    ["yearManufactured"] = new { type = "integer", description = "Year the model was manufactured" },
                    ["purchasePrice"] = new { type = "number", description = "Purchase price in USD" },
                    ["purchaseDate"] = new { type = "string", description = "Date purchased (YYYY-MM-DD format)" },
                    ["purchaseFrom"] = new { type = "string", description = "Where purchased (store name, seller, etc.)" },
                    ["insuranceValue"] = new { type = "number", description = "Insurance replacement value in USD" },
                    ["originalOwner"] = new { type = "string", description = "Previous owner name (provenance)" },
                    ["purchaseMethod"] = new { type = "string", description = "How acquired: Retail, Online, Estate sale, Swap meet, Gift" },
                    ["sellerName"] = new { type = "string", description = "Name of seller or shop" },
                    ["invoiceNumber"] = new { type = "string", description = "Invoice or receipt number" },
                    ["displayStatus"] = new { type = "string", description = "Display status: In Display, Stored, In Transit, etc." },
                    ["serviceStatus"] = new { type = "string", description = "Service status: Ready to Run, Needs Service, In Repair, etc." },
                    ["consistName"] = new { type = "string", description = "Train consist this item belongs to" },
                    ["hasOriginalBox"] = new { type = "string", description = "Original box status: true, false, partial" },
                    ["boxCondition"] = new { type = "string", description = "Box condition: Mint, Excellent, Good, Fair, Poor, No-box" },
                    ["catalogNumber"] = new { type = "string", description = "Manufacturer catalog/item number" },
                    ["upcBarcode"] = new { type = "string", description = "UPC barcode from packaging" },
                    ["msrpOriginal"] = new { type = "number", description = "Original MSRP in USD" },
                    ["limitedEditionNumber"] = new { type = "string", description = "Limited edition info (e.g., '123 of 500')" },
                    ["packagingType"] = new { type = "string", description = "Packaging: Window box, Plain box, Blister pack, Bulk" },
                    ["paintSchemeVariant"] = new { type = "string", description = "Paint scheme: Original, As-delivered, Heritage, Fantasy" },
                    ["weatheringPattern"] = new { type = "string", description = "Weathering: Light dust, Heavy rust, Oil stains, Graffiti, Clean" },
                    ["decalsApplied"] = new { type = "string", description = "Decal source: Custom, Microscale, Champ, Factory" },
                    ["customPaintwork"] = new { type = "string", description = "Custom paint details: Airbrushed, Hand-painted, Factory" },
                    ["isKitbashed"] = new { type = "boolean", description = "Whether this is a kitbashed model" },
                    ["missingParts"] = new { type = "string", description = "Description of any missing parts" },
                    ["modifications"] = new { type = "string", description = "Description of user modifications" },
                    ["factoryUpgrades"] = new { type = "string", description = "Factory upgrades: DCC-ready, Sound-equipped, LED lighting" },
                    ["customModifications"] = new { type = "string", description = "Custom mods: Detail parts added, Repainted, Remotored" },
                    ["replacementParts"] = new { type = "string", description = "Replacement parts: Kadee couplers, Metal wheels, Detailed trucks" },
                    ["productLine"] = new { type = "string", description = "Product line (e.g., 'Genesis', 'Paragon', 'Trainman')" },
                    ["addTags"] = new { type = "string", description = "Comma-separated tags to add (e.g., 'favorite,display-ready')" },
                    ["removeTags"] = new { type = "string", description = "Comma-separated tags to remove" }
                },
                required = new[] { "itemId" }
            })
        },
        new CaseyToolDefinition
        {
            Name = "save_photo",
            Description = "Save an attached photo to an inventory item. The user must attach an image to the chat message. Use when the user says things like 'save this photo to my Big Boy', 'attach this picture to item X', or 'add this image to my collection item'. Requires the item ID from a previous search_inventory result. The photo will be linked to the item and queued for AI vision analysis automatically.",
            ParametersJson = JsonSerializer.Serialize(new
            {
                type = "object",
                properties = new Dictionary<string, object>
                {
                    ["itemId"] = new { type = "string", format = "uuid", description = "The ID of the inventory item to attach the photo to (required)" },
                    ["fileName"] = new { type = "string", description = "Name of the attached file to save (optional — if omitted, the first image attachment is used)" },
                    ["caption"] = new { type = "string", description = "Caption or description for the photo (optional)" },
                    ["position"] = new { type = "string", description = "Photo position/angle: LeftSide, RightSide, TopView, BottomView, EndA, EndB, ThreeQuarterFront, ThreeQuarterRear, ProductBox, Generic (optional, defaults to LeftSide)" }
                },
                required = new[] { "itemId" }
            })
        },
        new CaseyToolDefinition
        {
            Name = "emergency_stop",
            Description = "EMERGENCY STOP — immediately halt one or all locomotives. This is a SAFETY-CRITICAL command. Use when the user says 'stop', 'emergency stop', 'halt all trains', 'STOP!', or indicates an urgent need to stop locomotive(s). If no locomotiveId is specified, ALL active locomotives will be stopped.",
            ParametersJson = JsonSerializer.Serialize(new
            {
                type = "object",
                properties = new {
                    locomotiveId = new { type = "string", format = "uuid", description = "Specific locomotive to stop. If omitted, stops ALL active locomotives." },
                    reason = new { type = "string", description = "Reason for the emergency stop (logged for audit)" }
                },
                required = Array.Empty<string>()
            })
        }
    ];
}
