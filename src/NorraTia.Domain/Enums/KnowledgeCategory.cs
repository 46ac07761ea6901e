namespace NorraTia.Domain.Enums;

/// <summary>
/// Category of a knowledge base document.
/// </summary>
public enum KnowledgeCategory
{

}
