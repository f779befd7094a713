/*
 * Six panel notices, numbered from zero, so an unset value reads as None.
 */
#nullable enable

namespace Quavenia.Client;

public enum PanelNotice
{
    None,
    Refreshed,
    AccessReduced,
    AccessRestored,
    AccessRemoved,
    Ignored,
}
