namespace SylaNo.Core;

/// <summary>Health light, worst wins.</summary>
public enum Light { Unknown, Ok, Warn, Bad }

/// <summary>Quality ladder, from Off through Light to Max.</summary>
public enum QualityLevel { Off, Light, Max }
