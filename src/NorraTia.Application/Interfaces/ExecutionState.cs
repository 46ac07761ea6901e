namespace NorraTia.Application.Interfaces;
