namespace AlleLix;

/// Tokens for the DRALEVEL backend.
public sealed record AuthTokens(string Graph, string Api, bool Roaming);

/// The directory an account signs in with.
public enum AuthDirectory { Company, Dralevel }

/// <summary>
/// Records compare by value, so two accounts with equal fields are equal.
/// </summary>
public sealed record AuthAccount(string Id, string Dir, string Name, string Email);
