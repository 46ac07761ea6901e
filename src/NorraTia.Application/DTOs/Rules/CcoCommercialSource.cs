namespace NorraTia.Application.DTOs.Rules;
