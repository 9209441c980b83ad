/*
 * Outcomes of checking a signature; the default value is Valid.
 */
namespace MivoNia.Core.Signing;

public enum SignatureState { Valid, Missing, UnknownKey, Invalid, Malformed }
