/*
 * Exception thrown when the customer account changed during a check.
 */
namespace CybeRen.Pilot;
public sealed class RemoteUsageAccountChanged240:IOException
{
	public RemoteUsageAccountChanged240():base("Kundenkonto wurde während der Prüfung geändert."){}
}
