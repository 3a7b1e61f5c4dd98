namespace Grass.Core.Net;

/// <summary>Kinds of NAT, from most to least open; Unknown until detection has run.</summary>
public enum NatType
{
    Unknown,
    FullCone,
    RestrictedCone,
    PortRestrictedCone,
    Symmetric,
}
