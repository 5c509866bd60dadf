/*
 * Immutable record of one detected AVD environment, as reported and labelled.
 */
using System.Text.Json.Serialization;namespace CybeRen.Pilot;
public sealed record AvdEnvironment292(int Version,string Kind,bool AgentKey,int? Registered,bool BootLoader,bool ReadComplete);
