/*
 * Declares the target platform kinds and the update offer levels: none, optional or required.
 */

namespace PEClassic.Update;

public enum UpdatePlatformKind
{
    Windows,
    Linux,
    Mac,
}

public enum UpdateOffer
{
    None,
    Optional,
    Required,
}
