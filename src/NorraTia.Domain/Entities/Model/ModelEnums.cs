/*
 * Product kinds and quality tiers are numbered from 1, so default 0 names no member; QualityTier
 * rises from Budget 1 to Brass 4.
 */
namespace NorraTia.Domain.Entities.Model
{
    public enum ModelProductType
    {
        Locomotive = 1,
        FreightCar = 2,
        PassengerCar = 3,
        Structure = 4,
        Scenery = 5,
        Accessory = 6
    }

    public enum QualityTier
    {
        Budget = 1,
        Mid = 2,
        Premium = 3,
        Brass = 4
    }
}
