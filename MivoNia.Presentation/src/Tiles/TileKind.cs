/*
 * Declares the nine kinds of tile as a plain enum.
 */
namespace MivoNia.Presentation.Tiles;

/// <summary>
/// Setpoint is zero, so it is the default value.
/// </summary>
public enum TileKind { Setpoint, Quick, Bar, Value, Steps, Chart, Measures, Apparatus, Record }
