/*
 * Loads and saves one user's interface preferences within an organization: style, phosphor color,
 * CRT effects and uppercase mode, with saving reporting success as a boolean.
 */
using NorraTia.Application.DTOs.Users;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public interface IInterfacePreferencesService
{
    Task<InterfacePreferencesDto> GetPreferencesAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<bool> SavePreferencesAsync(
        Guid userId,
        Guid organizationId,
        InterfaceStyle interfaceStyle,
        TerminalPhosphorColor phosphorColor,
        bool crtEffects,
        bool uppercaseMode,
        CancellationToken cancellationToken = default);
}
