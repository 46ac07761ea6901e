using System.Security.Cryptography;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using System.Text.RegularExpressions;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Database-backed knowledge base that indexes DCC documentation and provides
/// text search with keyword ranking for RAG context injection into the AI advisor.
///
/// Storage backend (mutually exclusive):
///   UseAzureStorage = true  → Azure Blob Storage, container "knowledge-base"
///   UseAzureStorage = false → Local disk at <AppContext.BaseDirectory>/knowledge-base
///
/// Every save method follows the "upload → index" convention:
/// blob first (when Azure is configured), then register a row in the
/// KnowledgeBaseDocument + KnowledgeBaseChunk tables for retrieval.
/// </summary>
public class KnowledgeBaseService : IKnowledgeBaseService
{
    private readonly TenantDbContext _context;
    private readonly ILogger<KnowledgeBaseService> _logger;
    private readonly string _storagePath;
    private readonly IStorageService? _storage;
    private readonly bool _useAzureStorage;

    /// <summary>Azure Blob Storage container for knowledge-base content.</summary>
    private const string BlobContainerName = "knowledge-base";

    private const int MaxChunkTokens = 500;
    private const int ChunkOverlapTokens = 50;

    private static readonly char[] WordSeparators =
    [
        ' ', '\t', '\n', '\r', '.', ',', ';', ':', '!', '?', '(', ')', '[', ']',
        '{', '}', '"', '\'', '/', '\\', '-', '_', '=', '+', '*', '&', '^', '%',
        '$', '#', '@', '~', '`', '|', '<', '>'
    ];

    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "or", "but", "in", "on", "at", "to", "for", "of",
        "with", "by", "from", "is", "are", "was", "were", "be", "been", "being",
        "have", "has", "had", "do", "does", "did", "will", "would", "could",
        "should", "may", "might", "can", "shall", "this", "that", "these", "those",
        "it", "its", "not", "no", "so", "if", "as", "into", "than", "then",
        "each", "every", "all", "both", "few", "more", "most", "other", "some",
        "such", "only", "own", "same", "too", "very", "just", "because",
        "about", "between", "through", "during", "before", "after", "above",
        "below", "up", "down", "out", "off", "over", "under", "again", "further",
        "once", "here", "there", "when", "where", "why", "how", "any", "also",
        "which", "who", "whom", "what", "while", "you", "your", "we", "our",
        "they", "their", "he", "she", "his", "her", "my", "me", "us", "them"
    };

    /// <summary>
    /// Hardware/installation keywords that cause a boost for chunks in the
    /// "hardware-setup" category. Keeps technical queries firmly anchored to
    /// technical knowledge documents.
    /// </summary>
    private static readonly HashSet<string> HardwareKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        // General DCC hardware terms
        "dcc", "decoder", "command", "station", "booster", "loconet", "xpressnet",
        "cab", "throttle", "turnout", "switch", "signal", "block", "sensor",
        "detection", "detector", "wiring", "wire", "address", "board",
        "programming", "cv", "consist", "motor",

        // Common DCC brands / model fragments users reference
        "digitrax", "nce", "lenz", "esu", "roco", "z21", "marklin", "märklin", "tcs", "lcc",
        "se8c", "bdl168", "ds64", "pm42", "ds74", "bdl716", "se74", "pm74", "ar1",
        "powercab", "aiu", "bd20", "switch8", "eb1", "ecos", "loksound", "lokpilot",
        "pr4", "pr3",

        // Interface / wiring terms
        "usb", "serial", "wifi", "ethernet", "loconet", "railcom", "arduino",
        "mega", "shield", "ex-rail", "exrail", "servo", "tortoise",
        "ur92", "ur93", "lnwi", "withrottle", "openlcb", "can",

        // Setup / install verbs
        "setup", "install", "configure", "connect", "hardware"
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="KnowledgeBaseService"/> class.
    /// </summary>
    /// <param name="context">Tenant database context for accessing KB tables.</param>
    /// <param name="configuration">
    /// Configuration containing <c>KnowledgeBase:StoragePath</c> (local disk fallback)
    /// and <c>KnowledgeBase:UseAzureStorage</c> (Azure backend flag).
    /// </param>
    /// <param name="logger">Logger for diagnostics and audit trail.</param>
    /// <param name="storageService">Optional Azure blob storage service for KB persistence.</param>
    public KnowledgeBaseService(
        TenantDbContext context,
        IConfiguration configuration,
        ILogger<KnowledgeBaseService> logger,
        IStorageService? storageService = null)
    {
        _context = context;
        _logger = logger;

        // Azure takes precedence if both are available
        _useAzureStorage = configuration.GetValue<bool>("KnowledgeBase:UseAzureStorage");
        // The path is resolved even when Azure is used, since the constructor can fall back to
        // disk if no storage service was supplied.
        _storagePath = configuration["KnowledgeBase:StoragePath"]
            ?? Path.Combine(AppContext.BaseDirectory, BlobContainerName);

        if (_useAzureStorage && storageService is not null)
        {
            _storage = storageService;
            _logger.LogInformation(
                "Knowledge base using Azure Blob Storage container: {Container}", BlobContainerName);
        }
        else
        {
            // Azure is turned off when no storage service is injected, so every later backend
            // check that reads this flag sees disk mode.
            _useAzureStorage = false;

            // Ensure disk directory exists
            try
            {
                Directory.CreateDirectory(_storagePath);
                _logger.LogInformation("Knowledge base using disk storage: {Path}", _storagePath);
            }
            catch (Exception ex)
            {
                // Failure to create the directory is logged rather than thrown, so the service
                // still constructs; saving later creates its own subfolder and may fail there
                // instead.
                _logger.LogWarning(ex, "Failed to create knowledge base storage path: {Path}", _storagePath);
            }
        }
    }

    /// <summary>Search all active documents.</summary>
    public Task<List<KnowledgeChunkResult>> SearchAsync(
        string query, int topK = 5, CancellationToken cancellationToken = default)
    {
        return SearchInternalAsync(query, null, topK, cancellationToken);
    }

    /// <summary>Search with optional category filter.</summary>
    public Task<List<KnowledgeChunkResult>> SearchByCategoryAsync(
        string query, string category, int topK = 5, CancellationToken cancellationToken = default)
    {
        // The plain search passes a null category to mean no filter, so a blank category here is
        // rejected instead of silently widening to all documents.
        if (string.IsNullOrWhiteSpace(category))
            throw new ArgumentException("Category is required", nameof(category));

        return SearchInternalAsync(query, category, topK, cancellationToken);
    }

    private async Task<List<KnowledgeChunkResult>> SearchInternalAsync(
        string query, string? category, int topK, CancellationToken cancellationToken)
    {
        var queryKeywords = ExtractKeywords(query);

        // A query made only of stop words, words of two letters or less, or separators yields no
        // keywords, and returns an empty list without touching the database.
        if (queryKeywords.Count == 0)
            return new List<KnowledgeChunkResult>();

        // Get all active chunks with their document info for keyword matching
        var chunksQuery = _context.Set<KnowledgeBaseChunk>()
            .Include(c => c.Document)
            .Where(c => c.Document.IsActive);

        if (!string.IsNullOrWhiteSpace(category))
            chunksQuery = chunksQuery.Where(c => c.Document.Category == category);

        // Project to anonymous type for fast evaluation
        var candidates = await chunksQuery
            .Select(c => new
            {
                c.Id,
                c.Content,
                c.Keywords,
                Title = c.Document.Title,
                SourcePath = c.Document.SourcePath,
                Category = c.Document.Category
            })
            .ToListAsync(cancellationToken);

        // Scoring runs in memory over every active chunk loaded above, so cost grows with the
        // whole index rather than topK; zero-score chunks are dropped before ordering, so fewer
        // than topK results can come back.
        return candidates
            .Select(chunk =>
            {
                // Keywords are stored as one comma-joined string per chunk, already lower-cased
                // and capped at 30 by ExtractKeywords, so a null or empty value yields an empty
                // set and the chunk can score only through content frequency and the category
                // boost.
                var chunkKeywords = (chunk.Keywords ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                double score = 0;
                var contentLower = chunk.Content.ToLowerInvariant();

                foreach (string qk in queryKeywords)
                {
                    string qkLower = qk.ToLowerInvariant();

                    // Exact keyword match in the pre-extracted keyword set
                    if (chunkKeywords.Contains(qk))
                        score += 2;

                    // Term frequency in content
                    var occurrences = CountOccurrences(contentLower, qkLower);
                    // Each occurrence adds 0.5, capped at 3 per keyword, so a term appearing 6 or
                    // more times earns the same as one appearing 6 times; with the exact-keyword
                    // hit of 2, one query keyword can contribute at most 5.
                    score += Math.Min(occurrences * 0.5, 3);
                }

                // Bonus for phrase match (whole query present in chunk)
                if (queryKeywords.Count > 1)
                {
                    var queryLower = query.ToLowerInvariant();
                    // The raw query is lowered and tested as one substring, stop words and
                    // punctuation included, so this bonus fires only when the user's exact wording
                    // appears in the chunk; the Count > 1 guard keeps a single-word query from
                    // also earning it.
                    if (contentLower.Contains(queryLower))
                        score += 5;
                }

                // Boost chunks from the hardware-setup category when the query
                // references hardware/installation concepts. This keeps technical
                // hardware questions (interfaces, wiring, connections) anchored
                // firmly to technical knowledge docs instead of drifting into
                // operational/procedural discussion.
                if (string.Equals(chunk.Category, "hardware-setup", StringComparison.OrdinalIgnoreCase))
                {
                    // The boost depends only on the query and the chunk's category, not on chunk
                    // content, so every hardware-setup chunk gets the same +3 and it lifts them
                    // above zero score even when nothing else in the chunk matched.
                    bool queryTouchesHardware = queryKeywords.Any(qk =>
                        HardwareKeywords.Contains(qk));
                    if (queryTouchesHardware)
                        score += 3.0;
                }

                return new KnowledgeChunkResult
                {
                    ChunkId = chunk.Id,
                    Content = chunk.Content,
                    DocumentTitle = chunk.Title,
                    SourcePath = chunk.SourcePath,
                    Category = chunk.Category,
                    RelevanceScore = score
                };
            })
            .Where(r => r.RelevanceScore > 0)
            .OrderByDescending(r => r.RelevanceScore)
            .Take(topK)
            .ToList();
    }

    /// <summary>Index a new document into the knowledge base.</summary>
    public async Task IndexDocumentAsync(
        string sourcePath, string content, string title,
        string? category = null, CancellationToken cancellationToken = default)
    {
        // The SHA-256 of the UTF-8 text is the change detector: identical content at the same
        // source path is skipped, while any edit, even whitespace, causes a full rechunk.
        string contentHash = ComputeHash(content);

        // Check if document already exists with same hash — skip if unchanged
        var existing = await _context.Set<KnowledgeBaseDocument>()
            .FirstOrDefaultAsync(d => d.SourcePath == sourcePath, cancellationToken);

        if (existing is not null)
        {
            // An unchanged document returns before anything is marked for change, so its title,
            // category and active flag are left as they were even if the caller passed new values.
            if (existing.ContentHash == contentHash)
            {
                _logger.LogDebug("Document {Path} unchanged, skipping re-index", sourcePath);
                return;
            }

            // Content changed — delete old chunks and update
            var oldChunks = await _context.Set<KnowledgeBaseChunk>()
                .Where(c => c.DocumentId == existing.Id)
                .ToListAsync(cancellationToken);

            // Old chunks are removed and new ones added in the same unit of work, so the single
            // SaveChangesAsync below commits the replacement together and a failure leaves the
            // previous chunks in place.
            _context.Set<KnowledgeBaseChunk>().RemoveRange(oldChunks);
            existing.UpdateHash(contentHash);
        }
        else
        {
            // Only a new document receives title and category; a changed existing one keeps its
            // stored title and category and gets only a new hash.
            existing = KnowledgeBaseDocument.Create(sourcePath, title, contentHash, category);
            _context.Set<KnowledgeBaseDocument>().Add(existing);
        }

        // Chunk the content and create new chunks
        var chunks = ChunkText(content);
        int chunkIndex = 0;
        foreach (string chunkText in chunks)
        {
            string chunkKeywords = string.Join(",", ExtractKeywords(chunkText));
            int tokenCount = EstimateTokens(chunkText);

            // Chunk indexes start at 0 and are contiguous, and the final value of chunkIndex is
            // therefore the chunk count stored on the document.
            var chunk = KnowledgeBaseChunk.Create(
                existing.Id, chunkIndex++, chunkText, tokenCount, chunkKeywords, null);
            _context.Set<KnowledgeBaseChunk>().Add(chunk);
        }

        // An input that chunks to nothing, such as whitespace only, still saves the document with
        // a chunk count of 0.
        existing.SetChunkCount(chunkIndex);

        try
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            _context.ChangeTracker.Clear();
            throw;
        }

        _logger.LogInformation(
            "Indexed document {Title} ({Path}) with {Chunks} chunks",
            title, sourcePath, chunkIndex);
    }

    /// <summary>Index an entire directory tree of markdown files.</summary>
    public async Task<int> IndexDirectoryAsync(
        string directoryPath, string? category = null,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directoryPath))
        {
            _logger.LogWarning("Directory {Path} does not exist", directoryPath);
            return 0;
        }

        var files = Directory.GetFiles(directoryPath, "*.md", SearchOption.AllDirectories);
        int count = 0;

        foreach (string file in files)
        {
            try
            {
                string content = await File.ReadAllTextAsync(file, cancellationToken);

                // Skip very small files (likely empty or just headers)
                if (string.IsNullOrWhiteSpace(content) || content.Length < ChunkOverlapTokens)
                    continue;

                string relativePath = Path.GetRelativePath(directoryPath, file);
                string title = ExtractTitleFromMarkdown(content) ?? Path.GetFileNameWithoutExtension(file);

                // Source paths are relative to the given directory, so indexing the same files
                // from a different root registers them as different documents.
                await IndexDocumentAsync(relativePath, content, title, category, cancellationToken);
                count++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to index {File}", file);
            }
        }

        _logger.LogInformation("Indexed {Count} documents from {Directory}", count, directoryPath);
        return count;
    }

    /// <summary>Get count of indexed documents.</summary>
    public async Task<int> GetIndexedDocumentCountAsync(CancellationToken cancellationToken = default)
    {
        // Only active documents are counted here, while GetIndexedDocumentsAsync lists deactivated
        // ones too, so the two can disagree.
        return await _context.Set<KnowledgeBaseDocument>()
            .CountAsync(d => d.IsActive, cancellationToken);
    }

    /// <summary>Get all indexed documents.</summary>
    public async Task<List<KnowledgeDocumentInfo>> GetIndexedDocumentsAsync(
        CancellationToken cancellationToken = default)
    {
        return await _context.Set<KnowledgeBaseDocument>()
            .OrderByDescending(d => d.LastIndexedAt)
            .Select(d => new KnowledgeDocumentInfo
            {
                Id = d.Id,
                SourcePath = d.SourcePath,
                Title = d.Title,
                Category = d.Category,
                ChunkCount = d.ChunkCount,
                IsActive = d.IsActive,
                LastIndexedAt = d.LastIndexedAt,
                CreatedAt = d.CreatedAt
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>Deactivate a document so its chunks are no longer returned in search results.</summary>
    public async Task DeactivateDocumentAsync(
        Guid documentId, CancellationToken cancellationToken = default)
    {
        var doc = await _context.Set<KnowledgeBaseDocument>()
            .FirstOrDefaultAsync(d => d.Id == documentId, cancellationToken);

        if (doc is not null)
        {
            doc.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Deactivated knowledge document {Id} ({Title})", doc.Id, doc.Title);
        }
    }

    /// <summary>
    /// Chunk text into segments of approximately <see cref="MaxChunkTokens"/> tokens
    /// with <see cref="ChunkOverlapTokens"/> word overlap. Splits on line boundaries.
    /// </summary>
    private static List<string> ChunkText(string text)
    {
        var chunks = new List<string>();

        // Split into paragraphs first
        var paragraphs = text.Split('\n');
        var currentChunk = new StringBuilder();
        int currentTokens = 0;

        foreach (string para in paragraphs)
        {
            int paraTokens = EstimateTokens(para);

            // A chunk is closed only when adding the next line would pass 500 estimated tokens and
            // something is already buffered, so one line longer than the limit becomes a single
            // oversized chunk rather than being split.
            if (currentTokens + paraTokens > MaxChunkTokens && currentChunk.Length > 0)
            {
                chunks.Add(currentChunk.ToString().Trim());

                // Create overlap from the end of the previous chunk
                string overlap = GetOverlapText(currentChunk.ToString());
                currentChunk.Clear();
                currentChunk.Append(overlap);
                // The running count restarts from the overlap's estimate, so the next chunk's
                // budget already includes the carried words.
                currentTokens = EstimateTokens(overlap);
            }

            // AppendLine restores the newline removed by Split, while a trailing '\r' from CRLF
            // input stays on the line and is counted in the estimate.
            currentChunk.AppendLine(para);
            currentTokens += paraTokens;
        }

        // Add any remaining content
        if (currentChunk.Length > 0)
        {
            string remaining = currentChunk.ToString().Trim();
            // A buffer holding only whitespace or blank lines is not emitted as a chunk.
            if (!string.IsNullOrWhiteSpace(remaining))
                chunks.Add(remaining);
        }

        return chunks;
    }

    private static string GetOverlapText(string text)
    {
        // Return the last ChunkOverlapTokens words of text for continuity, capped at about
        // ChunkOverlapTokens estimated tokens of characters
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string overlap = words.Length <= ChunkOverlapTokens
            ? text
            : string.Join(' ', words.Skip(words.Length - ChunkOverlapTokens));

        int maxChars = ChunkOverlapTokens * 4;
        return overlap.Length <= maxChars ? overlap : overlap[^maxChars..];
    }

    private static List<string> ExtractKeywords(string text)
    {
        // Stop words are tested before lower-casing, which is fine because the set ignores case;
        // Distinct runs after lower-casing, so "Decoder" and "decoder" collapse to one keyword,
        // and only the first 30 distinct words in text order are kept.
        return text
            .Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !StopWords.Contains(w))
            .Select(w => w.ToLowerInvariant())
            .Distinct()
            .Take(30) // Limit keyword count per chunk
            .ToList();
    }

    private static int CountOccurrences(string text, string word)
    {
        int count = 0, idx = 0;
        // Matches are counted without overlap and as substrings, so "cv" also counts inside longer
        // words; an empty word would loop forever, which ExtractKeywords prevents by requiring
        // more than two characters.
        while ((idx = text.IndexOf(word, idx, StringComparison.OrdinalIgnoreCase)) != -1)
        {
            count++;
            idx += word.Length;
        }
        return count;
    }

    private static int EstimateTokens(string text)
    {
        // Rough heuristic: ~4 characters per token for English text
        return (int)Math.Ceiling(text.Length / 4.0);
    }

    private static string ComputeHash(string content)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        return Convert.ToHexStringLower(bytes);
    }

    private static string? ExtractTitleFromMarkdown(string content)
    {
        // Look for first H1 heading
        var match = Regex.Match(content, @"^#\s+(.+)$", RegexOptions.Multiline);
        // A CRLF file leaves '\r' before $, which Trim removes from the captured title.
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Returns the absolute path where knowledge base documents are stored.
    /// </summary>
    public string GetStoragePath()
    {
        if (_useAzureStorage)
            return $"Azure Blob Storage ({BlobContainerName})";
        return _storagePath;
    }

    /// <summary>
    /// Saves a document to the configured backend and runs the standard
    /// upload-then-index flow so it becomes available for advisor RAG retrieval.
    ///
    /// Backend is picked by configuration (never both):
    /// <list type="bullet">
    /// <item><description><b>Azure Blob Storage</b> — upload into the
    /// <c>knowledge-base</c> container, then call <see cref="IndexDocumentAsync"/>
    /// to register the row + chunk rows.</description></item>
    /// <item><description><b>Local disk</b> — write under
    /// <c>&lt;storage path&gt;/&lt;category&gt;/&lt;file&gt;</c>
    /// and index the same way.</description></item>
    /// </list>
    ///
    /// Duplicate filenames are tiebroken with a timestamp suffix on the stored name;
    /// the source path (and therefore the index row) reflects the final stored name.
    /// </summary>
    /// <param name="fileName">Target filename including extension (e.g. "loconet-protocol.md").</param>
    /// <param name="content">Full text content to write.</param>
    /// <param name="category">Optional sub-folder / category for organising related documents.</param>
    /// <returns>The blob URL or the local file path of the stored document.</returns>
    public async Task<string> SaveDocumentToDiskAsync(
        string fileName, string content, string? category = null,
        CancellationToken cancellationToken = default)
    {
        string sanitized = SanitizeFileName(fileName);
        // A missing category is stored under "general", but the original null category is what
        // gets indexed, so those documents have no category in search filters.
        string categoryDir = string.IsNullOrWhiteSpace(category)
            ? "general"
            : SanitizeFileName(category);

        if (_useAzureStorage && _storage is not null)
        {
            return await SaveDocumentToBlobAsync(sanitized, content, categoryDir, category, cancellationToken);
        }

        // Local disk — same upload-then-index convention, different backend
        return await SaveDocumentToLocalDiskAsync(sanitized, content, categoryDir, category, cancellationToken);
    }

    /// <summary>
    /// Uploads the document bytes to the <c>knowledge-base</c> blob container and
    /// then calls <see cref="IndexDocumentAsync"/> to create the searchable index row.
    /// </summary>
    private async Task<string> SaveDocumentToBlobAsync(
        string sanitized, string content,
        string categoryDir, string? category,
        CancellationToken cancellationToken)
    {
        // Blob path inside the `knowledge-base` container: e.g. "protocols/loconet.md"
        string blobPath = $"{categoryDir}/{sanitized}";

        // If the exact blob already exists, append a timestamp to avoid overwriting.
        var existsCheck = await _storage!.ExistsAsync(_storage.GetPublicUrl(BlobContainerName, blobPath), cancellationToken);

        if (existsCheck)
        {
            string name = Path.GetFileNameWithoutExtension(sanitized);
            string ext = Path.GetExtension(sanitized);
            // The suffix has one-second resolution, so two saves of the same name within one
            // second produce the same name again.
            sanitized = $"{name}_{DateTime.UtcNow:yyyyMMdd-HHmmss}{ext}";
            blobPath = $"{categoryDir}/{sanitized}";
        }

        byte[] bytes = Encoding.UTF8.GetBytes(content);
        // The upload is made with the last argument set to true; the existence check above is what
        // avoids overwriting an earlier document with the same name.
        var uploadResult = await _storage!.UploadFileToPathAsync(
            bytes, blobPath, "text/plain; charset=utf-8", BlobContainerName, cancellationToken, true);

        // A failed upload throws before indexing, so no index row points at a blob that was not
        // stored.
        if (!uploadResult.IsSuccess || uploadResult.Value is null)
        {
            throw new InvalidOperationException(
                uploadResult.Error ?? $"Failed to upload knowledge document to {blobPath}.");
        }

        _logger.LogInformation(
            "Saved knowledge document to blob: {Path}", blobPath);

        // Index the uploaded document
        string indexTitle = ExtractTitleFromMarkdown(content)
            ?? Path.GetFileNameWithoutExtension(sanitized);
        // The blob path, not the URL, is the source path, and it matches blob.Name used by
        // re-indexing, so a later re-index finds the same document by hash.
        await IndexDocumentAsync(blobPath, content, indexTitle, category, cancellationToken);

        return uploadResult.Value.Url;
    }

    /// <summary>
    /// Writes the document under <c>&lt;storage path&gt;/&lt;category&gt;/&lt;file&gt;</c>
    /// and indexes it so it becomes searchable by the advisor.
    /// </summary>
    private async Task<string> SaveDocumentToLocalDiskAsync(
        string sanitized, string content,
        string categoryDir, string? category,
        CancellationToken cancellationToken)
    {
        string dir = Path.Combine(_storagePath, categoryDir);
        Directory.CreateDirectory(dir);

        string targetPath = Path.Combine(dir, sanitized);

        // Handle duplicate filenames — avoid silently overwriting
        if (File.Exists(targetPath))
        {
            string name = Path.GetFileNameWithoutExtension(sanitized);
            string ext = Path.GetExtension(sanitized);
            sanitized = $"{name}_{DateTime.UtcNow:yyyyMMdd-HHmmss}{ext}";
            targetPath = Path.Combine(dir, sanitized);
        }

        await File.WriteAllTextAsync(targetPath, content, cancellationToken);

        _logger.LogInformation(
            "Saved knowledge document to disk: {Path}", targetPath);

        // Index the written file so it is immediately available for advisor RAG
        string indexTitle = ExtractTitleFromMarkdown(content)
            ?? Path.GetFileNameWithoutExtension(sanitized);

        // The source path is built relative to the storage root with the platform separator,
        // matching what ReindexFromLocalDiskAsync derives with GetRelativePath.
        string sourcePath = Path.Combine(categoryDir, sanitized);
        await IndexDocumentAsync(sourcePath, content, indexTitle, category, cancellationToken);

        return targetPath;
    }

    /// <summary>
    /// Scans all documents from the active backend and indexes them; documents whose
    /// content is unchanged are skipped by <see cref="IndexDocumentAsync"/>.
    ///
    /// Backend is picked by configuration (never both):
    /// <list type="bullet">
    /// <item><description><b>Azure Blob Storage</b> — lists all blobs in the
    /// <c>knowledge-base</c> container and downloads content for indexing.</description></item>
    /// <item><description><b>Local disk</b> — walks the configured storage directory.</description></item>
    /// </list>
    ///
    /// Supported formats: .md, .txt, .csv. Very small files (&lt; 50 characters) are skipped.
    /// </summary>
    /// <returns>Count of documents re-indexed.</returns>
    public async Task<int> ReindexFromDiskAsync(CancellationToken cancellationToken = default)
    {
        if (_useAzureStorage && _storage is not null)
        {
            return await ReindexFromBlobAsync(cancellationToken);
        }

        return await ReindexFromLocalDiskAsync(cancellationToken);
    }

    /// <summary>
    /// Enumerates every blob in the <c>knowledge-base</c> container, downloads content,
    /// and indexes it.
    /// </summary>
    private async Task<int> ReindexFromBlobAsync(CancellationToken cancellationToken)
    {
        var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".md", ".txt", ".csv"
        };

        int count = 0;

        var blobs = await _storage!.ListBlobsWithMetadataAsync(null, BlobContainerName, cancellationToken);

        foreach (var blob in blobs)
        {
            try
            {
                string extension = Path.GetExtension(blob.Name);
                if (!supportedExtensions.Contains(extension))
                    continue;

                // Download blob content
                byte[] bytes = await _storage!.DownloadBytesAsync(blob.Url, cancellationToken);
                string content = Encoding.UTF8.GetString(bytes);

                // Download content is decoded as UTF-8, matching how SaveDocumentToBlobAsync
                // encodes it.
                if (string.IsNullOrWhiteSpace(content) || content.Length < ChunkOverlapTokens)
                    continue;

                // Derive a human-readable title
                string? mdTitle = ExtractTitleFromMarkdown(content);
                string fileNameTitle = Path.GetFileNameWithoutExtension(blob.Name);
                string title = mdTitle ?? fileNameTitle;

                // Category is the directory part of the blob name
                string? directory = Path.GetDirectoryName(blob.Name)?.Replace('\\', '/');
                // The directory part becomes the category, so documents saved as "general" without
                // a category come back from re-index with category "general" for new rows, while
                // rows that already exist keep their stored category.
                string? category = string.IsNullOrEmpty(directory) || directory == "."
                    ? null
                    : directory;

                await IndexDocumentAsync(blob.Name, content, title, category, cancellationToken);
                count++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-index blob {Blob}", blob.Name);
            }
        }

        _logger.LogInformation(
            "Re-indexed {Count} documents from Azure Blob Storage ({Container})",
            count, BlobContainerName);

        return count;
    }

    /// <summary>
    /// Walks the configured storage directory, indexing all supported file types.
    /// </summary>
    private async Task<int> ReindexFromLocalDiskAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_storagePath))
        {
            _logger.LogWarning(
                "Knowledge base storage path does not exist: {Path}", _storagePath);
            return 0;
        }

        var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".md", ".txt", ".csv"
        };

        var files = Directory.GetFiles(_storagePath, "*.*", SearchOption.AllDirectories)
            .Where(f => supportedExtensions.Contains(Path.GetExtension(f)))
            .ToList();

        int count = 0;

        foreach (string file in files)
        {
            try
            {
                string content = await File.ReadAllTextAsync(file, cancellationToken);

                if (string.IsNullOrWhiteSpace(content) || content.Length < ChunkOverlapTokens)
                    continue;

                // Source path must be relative to _storagePath so it matches what was stored
                string relativePath = Path.GetRelativePath(_storagePath, file);

                // Derive a human-readable title: first H1 heading, then filename
                string? mdTitle = ExtractTitleFromMarkdown(content);
                string fileNameTitle = Path.GetFileNameWithoutExtension(file);
                string title = mdTitle ?? fileNameTitle;

                // Category is the directory part relative to the storage root
                string? directory = Path.GetDirectoryName(relativePath)?.Replace(Path.DirectorySeparatorChar, '/');
                string? category = string.IsNullOrEmpty(directory) || directory == "."
                    ? null
                    : directory;

                await IndexDocumentAsync(relativePath, content, title, category, cancellationToken);
                count++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to re-index {File}", file);
            }
        }

        _logger.LogInformation(
            "Re-indexed {Count} documents from disk at {Path}", count, _storagePath);

        return count;
    }

    /// <summary>
    /// Removes filesystem-invalid characters from a proposed filename.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid character is replaced by '_' rather than removed, so the name length is
        // unchanged before trimming.
        string cleaned = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());

        // Strip leading dots so the file is never hidden on Unix/Windows network paths
        return cleaned.Trim().TrimStart('.');
    }
}
