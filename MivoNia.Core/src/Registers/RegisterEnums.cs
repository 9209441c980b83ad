/*
 * Register byte orders and data types; each defaults to its first member.
 */
namespace MivoNia.Core.Registers;

public enum ByteOrder { Order1234, Order3412, Order4321, Order2143 }

public enum RegisterType
{
    U16,
    I16,
    U32,
    I32,
    F32,
    Bits32,
    ByteLow,
    ByteHigh,
    Bits16,
}
