/*
 * Pairs a lyric line's text with its TimeSpan time.
 */
using System;

namespace Meldevio.Models;

public sealed record LyricLine(TimeSpan Time, string Text);
