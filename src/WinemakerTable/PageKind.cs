using Winemaking.Core;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// Page kinds for the winemaker table; Title is first and so the zero default.
/// </summary>
internal enum PageKind { Title, Contents, Craft, Wine, Blank }
