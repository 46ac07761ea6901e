namespace NorraTia.Application.DTOs.Analytics;
