namespace TwistedCube.Core;

/// <summary>What an account may do: only an admin sees the admin screen.</summary>
public enum Role { Player, Admin }
