/*
 * Declares an enum with three values: Copy, Transient and Permanent.
 */
using Ralnovia.Core.Seams;

namespace Ralnovia.Platform.Clipboard;

public enum OwnWriteKind { Copy, Transient, Permanent }
