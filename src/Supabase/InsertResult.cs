namespace PELDENIX.Tracker2.Supabase;

/// <summary>Outcome of ONE insert attempt.</summary>
public enum InsertResult { Ok, Retry, AuthNeeded, Rejected }
