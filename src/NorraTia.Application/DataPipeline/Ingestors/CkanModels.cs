namespace NorraTia.Application.DataPipeline.Ingestors;

/// <summary>
/// A catalog.data.gov (CKAN action API) dataset: a package with its tags, publishing organization
/// and downloadable resources.
/// </summary>
public class CkanDataset
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Notes { get; set; }
    public List<CkanTag>? Tags { get; set; }
    public CkanOrganization? Organization { get; set; }
    public List<CkanResource>? Resources { get; set; }
}

public class CkanTag
{
    public string Name { get; set; } = string.Empty;
}

public class CkanOrganization
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Title { get; set; }
}

public class CkanResource
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? Format { get; set; }
}

/// <summary>package_search response: success flag and the page of datasets with the total count.</summary>
public class CkanApiResponse
{
    public bool Success { get; set; }
    public CkanSearchPage? Result { get; set; }
}

public class CkanSearchPage
{
    public int Count { get; set; }
    public List<CkanDataset> Results { get; set; } = new();
}

/// <summary>package_show response.</summary>
public class CkanApiPackageResponse
{
    public bool Success { get; set; }
    public CkanDataset? Result { get; set; }
}

/// <summary>organization_list (all_fields) response.</summary>
public class CkanApiOrganizationResponse
{
    public bool Success { get; set; }
    public List<CkanOrganization>? Result { get; set; }
}
