/*
 * Holds one line of text paired with the status kind it shows.
 */
using DrareTor.Studio.Controls;

namespace DrareTor.Studio.ViewModels;

public sealed record NodeDetectionLine(string Text, StatusKind Kind);
