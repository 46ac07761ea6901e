/*
 * Contract for a seeder exposing one argument-free asynchronous entry point, SeedAsync.
 */
namespace NorraTia.Infrastructure.Data.Seeding;

public interface IReferenceDataSeeder
{
    Task SeedAsync();
}
