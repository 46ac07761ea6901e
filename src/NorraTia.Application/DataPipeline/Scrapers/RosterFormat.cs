/*
 * Roster document formats; Unknown is 0, the value of an unset field.
 */
namespace NorraTia.Application.DataPipeline.Scrapers;

public enum RosterFormat { Unknown, PDF, HTML }
