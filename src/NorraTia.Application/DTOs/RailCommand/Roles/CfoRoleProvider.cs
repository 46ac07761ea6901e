namespace NorraTia.Application.DTOs.RailCommand.Roles;
