namespace Allelin;

/// <summary>One total of a set of measurements as the page sums it: what is summed (length, area, volume, count…), the sum and its unit.</summary>
internal sealed record MeasureTotal(string Kind, double Value, string Unit);
