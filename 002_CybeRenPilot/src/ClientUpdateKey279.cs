/*
 * Holds a fixed Base64 key constant and declares a connection-mode enum and a deferred-upgrade
 * interface.
 */
namespace CybeRen.Pilot;

internal static class ClientUpdateKey279
{
 /// <summary>
 /// As a const, the value is inlined wherever it is read, so changing it means rebuilding every
 /// reader.
 /// </summary>
 internal const string SPKI = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA8hYoPR8du/92k5AHnKidfmcSIc6rJh9f3eexIglMg7Kb6Vag165A8SHsUgX7c6zEHym5phDSPnyv0uboU7nXB0A1VK+W9k2qCv7OdZHBJa9UqTeptc/skAFy3fNxlTgtWXqGGRqXB0glQVjHggmnvzmGr4OS+cSITNN3cduwOEZsHwWGPgQO1pgvHypUrs7jtqQXBgSs/gfKAUM4NPRd458XQQTCo3xNJJUmJLzWwPZJXoFBnaoEqsnnIqegjCbL1vcLI1iP+7TMn19WAq2Rw2sMTbJrAxPO0bl7YaWUL0Kz496+GvfRN0M/Xt6Tgrl8rivAt8Pqr7PNrFRr1BxksVr+c/jrMWULsueOqxjs6M43CDQyGqp6F/jBzxDce5RblRuriRVyitBxUGEDpieUhvz7UEmI4kfqriXagCET7yzmAYlpOEwvV+kBKEqC8RlsgPwpe5TZCvst9QOxCDT+LTQwc3FU1MavXlZy8dca2pCpq6HtlEPY7CcEeaRc37utAgMBAAE=";
}
internal enum ConnectionMode { Automatic, Microsoft, Direct }
/// <summary>
/// Capture returns a state snapshot. The other steps report only through task completion or
/// exceptions.
/// </summary>
public interface IDeferredUpgrade237 { Task<UpgradeState234> Capture(); Task Stage(); Task ConfigureNextStart(); Task RestoreConfiguration(); Task Commit(); }
