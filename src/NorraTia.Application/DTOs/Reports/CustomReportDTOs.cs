namespace NorraTia.Application.DTOs.Reports;
