/*
 * Three-way pad setting, Auto, On or Off, with Auto as the zero default.
 */
namespace Obbetec.Pad;

public enum PadMode
{
    Auto = 0,
    On = 1,
    Off = 2
}
