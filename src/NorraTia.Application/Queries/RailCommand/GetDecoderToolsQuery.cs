/*
 * A query with no parameters, typed through IQuery to produce a DecoderToolsResultDto.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetDecoderToolsQuery : IQuery<DecoderToolsResultDto>;
