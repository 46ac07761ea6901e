/*
 * Builds a JMRI locomotive-config XML document for one rolling stock record, read without change
 * tracking, and returns it as UTF-8 bytes with a file name and an XML content type. An unknown ID
 * throws NotFoundException instead of returning a result. Decoder and address elements are added
 * only when a DCC address is present, and sound-equipped stock gets three fixed function labels.
 * Of the ExportFileResult fields, this handler sets only FileName, Content and ContentType.
 */
using System.Xml.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Exceptions;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Integrations;

public class ExportToJMRICommand : ICommand<ExportFileResult>
{
    public Guid RollingStockId { get; set; }
}

public class ExportFileResult
{
    public string FileName { get; set; } = string.Empty;
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = string.Empty;

    // Feature gate fields
    public bool FeatureNotAvailable { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SuggestedUpgradeTier { get; set; }
    public string? VerificationId { get; set; }

    // Document generation tracking
    public Guid? GeneratedDocumentId { get; set; }
}

public class ExportToJMRIHandler : ICommandHandler<ExportToJMRICommand, ExportFileResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ExportToJMRIHandler> _logger;

    public ExportToJMRIHandler(
        IApplicationDbContext context,
        ILogger<ExportToJMRIHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ExportFileResult> HandleAsync(
        ExportToJMRICommand command,
        CancellationToken cancellationToken)
    {
        var rollingStock = await _context.RollingStocks
            .AsNoTracking()
            .FirstOrDefaultAsync(rs => rs.Id == command.RollingStockId, cancellationToken);

        if (rollingStock == null)
        {
            throw new NotFoundException($"Rolling stock {command.RollingStockId} not found");
        }

        // The id and fileName attributes below join ReportingMark and RoadNumber with an
        // underscore, without sanitizing. A null mark gives an ID such as "_123".
        _logger.LogInformation("Exporting rolling stock {Id} to JMRI format", command.RollingStockId);

        // Generate JMRI XML
        var locomotive = new XElement("locomotive",
            new XAttribute("id", $"{rollingStock.ReportingMark}_{rollingStock.RoadNumber}"),
            new XAttribute("fileName", $"{rollingStock.ReportingMark}_{rollingStock.RoadNumber}.xml"),
            new XAttribute("roadNumber", rollingStock.RoadNumber ?? ""),
            new XAttribute("roadName", rollingStock.RoadName ?? ""),
            new XAttribute("mfg", rollingStock.Manufacturer ?? ""),
            new XAttribute("model", rollingStock.ModelName ?? ""),
            new XAttribute("owner", rollingStock.Owner ?? ""),
            new XAttribute("comment", rollingStock.Notes ?? "")
        );

        // Add decoder info if available
        if (!string.IsNullOrEmpty(rollingStock.DccAddress))
        {
            // The family attribute takes DecoderManufacturer, and comment is always empty.
            var decoderElement = new XElement("decoder",
                new XAttribute("model", rollingStock.DecoderModel ?? ""),
                new XAttribute("family", rollingStock.DecoderManufacturer ?? ""),
                new XAttribute("comment", "")
            );
            locomotive.Add(decoderElement);

            // The address is written exactly as stored. longaddress is "yes" only when it parses
            // as an integer above 127: "128" gives yes, "127" gives no, and non-numeric text gives
            // no.
            var locoAddress = new XElement("locoaddress",
                new XElement("dcclocoaddress",
                    new XAttribute("number", rollingStock.DccAddress),
                    new XAttribute("longaddress", int.TryParse(rollingStock.DccAddress, out var dccNumber) && dccNumber > 127 ? "yes" : "no")
                )
            );
            locomotive.Add(locoAddress);
        }

        // Add function labels if sound-equipped
        if (rollingStock.IsSoundEquipped)
        {
            // These labels are fixed and do not read any stored label data. Only function 0 is
            // marked lockable.
            var functionLabels = new XElement("functionlabels");
            functionLabels.Add(new XElement("functionlabel",
                new XAttribute("num", "0"),
                new XAttribute("lockable", "true"),
                "Light"));
            functionLabels.Add(new XElement("functionlabel",
                new XAttribute("num", "1"),
                new XAttribute("lockable", "false"),
                "Bell"));
            functionLabels.Add(new XElement("functionlabel",
                new XAttribute("num", "2"),
                new XAttribute("lockable", "false"),
                "Horn"));
            locomotive.Add(functionLabels);
        }

        // The root declares the XMLSchema-instance prefix and a noNamespaceSchemaLocation so that
        // the file names its schema.
        var xdoc = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement("locomotive-config",
                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                new XAttribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "noNamespaceSchemaLocation",
                    "http://jmri.org/xml/schema/locomotive-config.xsd"),
                locomotive
            )
        );

        // Write to stream
        using var stream = new MemoryStream();
        // Disposing the writer flushes the XML into the stream before ToArray reads it. ToArray
        // still works after the MemoryStream is closed. Encoding.UTF8 also puts a byte order mark
        // at the start of the content.
        using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
        {
            xdoc.Save(writer);
        }

        // The download name appends "_roster.xml", so it differs from the fileName attribute
        // written inside the XML.
        return new ExportFileResult
        {
            FileName = $"{rollingStock.ReportingMark}_{rollingStock.RoadNumber}_roster.xml",
            Content = stream.ToArray(),
            ContentType = "application/xml"
        };
    }
}
