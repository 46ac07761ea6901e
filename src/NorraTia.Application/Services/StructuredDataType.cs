/*
 * Lists five structured data kinds, with explicit values from 0 to 4.
 */
namespace NorraTia.Application.Services;

public enum StructuredDataType
{
    Organization = 0,
    Product = 1,
    BreadcrumbList = 2,
    WebApplication = 3,
    FAQPage = 4
}
