/*
 * Defines the input for saving DPP email sender settings and AI provider settings, plus the result
 * type that both save handlers return.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;

namespace NorraTia.Application.Commands.Dpp.Settings
{
    public class SaveDppEmailSettingsCommand : NorraTia.SharedKernel.ICommand<SaveDppSettingsResult>
    {
        public string SenderName { get; set; } = string.Empty;
        public string SenderEmail { get; set; } = string.Empty;
        public string ReplyToEmail { get; set; } = string.Empty;
    }

    public class SaveDppAISettingsCommand : NorraTia.SharedKernel.ICommand<SaveDppSettingsResult>
    {
        /// <summary>
        /// Provider names fall back to these strings when the caller sets none, while the quotas
        /// below stay null unless given.
        /// </summary>
        public string DefaultImageProvider { get; set; } = "OpenAI";
        public string DefaultVideoProvider { get; set; } = "Creatify";
        public int? MonthlyImageQuota { get; set; }
        public int? MonthlyVideoQuota { get; set; }
    }

    public class SaveDppSettingsResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
