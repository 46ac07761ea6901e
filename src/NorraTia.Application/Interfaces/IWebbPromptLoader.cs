/*
 * Serves prompt templates as a read-only list or by id, returning null when no template has that
 * id.
 */
using System.Collections.Generic;
using NorraTia.Application.Services.Webb;

namespace NorraTia.Application.Interfaces;

public interface IWebbPromptLoader
{
    IReadOnlyList<PromptTemplate> GetAll();
    PromptTemplate? GetById(string id);
    void Reload();
}
