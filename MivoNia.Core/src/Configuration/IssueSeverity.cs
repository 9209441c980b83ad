/*
 * Severity of a configuration issue; the default value is Error.
 */
namespace MivoNia.Core.Configuration;

public enum IssueSeverity { Error, Warning }
