/*
 * Paperwork document types, numbered explicitly from 0 to 5, one per member.
 */
namespace NorraTia.Application.Commands.Operations;

public enum PaperworkDocumentType
{
    BadOrderSlips = 0,
    EmptyCarOrders = 1,
    SpecialWaybills = 2,
    UnitTrains = 3,
    MineBlockCards = 4,
    LocomotiveCards = 5
}
