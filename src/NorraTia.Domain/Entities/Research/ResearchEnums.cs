/*
 * Enumerates photo license and origin types and research document, link and source types; every
 * member has an explicit value from 1, so default 0 is unnamed.
 */
namespace NorraTia.Domain.Entities.Research
{
    public enum PhotoLicenseType
    {
        UserGranted = 1,
        Owned = 2,
        PublicDomain = 3,
        CcBy = 4,
        CcBySa = 5,
        CcByNc = 6,
        FairUse = 7,
        /// <summary>
        /// Unknown is 8, with later licenses 9 to 13 after it, so it is not the highest value; the
        /// CcBy-style names (4 to 6) and CreativeCommons names (10 to 12) are distinct numbers.
        /// </summary>
        Unknown = 8,
        Copyrighted = 9,
        CreativeCommonsShareAlike = 10,
        CreativeCommonsNonCommercial = 11,
        CreativeCommonsAttribution = 12,
        Restricted = 13
    }

    public enum PhotoOrigin
    {
        UserUpload = 1,
        NorraTia = 2,
        External = 3
    }

    public enum ResearchDocumentType
    {
        Pdf = 1,
        Timetable = 2,
        Blueprint = 3,
        RuleBook = 4,
        Article = 5,
        Book = 6,
        Manual = 7
    }

    public enum ResearchLinkType
    {
        Rrpa = 1,
        YouTube = 2,
        HistoricalSociety = 3,
        Wikipedia = 4,
        Museum = 5,
        Flickr = 6,
        RailfanSite = 7
    }

    public enum ResearchSourceType
    {
        Website = 1,
        Book = 2,
        Api = 3,
        UserContribution = 4,
        Museum = 5,
        HistoricalSociety = 6,
        News = 7
    }
}
