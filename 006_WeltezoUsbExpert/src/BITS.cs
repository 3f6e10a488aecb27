/*
 * Names single-bit flag values: each BITn member equals 1 shifted left by n, from BIT0 = 1 up to
 * BIT24 = 0x1000000.
 */
namespace Weltezo.UsbExpert;

public enum BITS
{
	BIT0 = 1,
	BIT1 = 2,
	BIT2 = 4,
	BIT3 = 8,
	BIT4 = 0x10,
	BIT5 = 0x20,
	BIT6 = 0x40,
	BIT7 = 0x80,
	BIT8 = 0x100,
	BIT9 = 0x200,
	BIT10 = 0x400,
	BIT11 = 0x800,
	BIT12 = 0x1000,
	BIT13 = 0x2000,
	BIT14 = 0x4000,
	BIT15 = 0x8000,
	BIT16 = 0x10000,
	BIT17 = 0x20000,
	BIT18 = 0x40000,
	BIT19 = 0x80000,
	BIT20 = 0x100000,
	BIT21 = 0x200000,
	BIT22 = 0x400000,
	BIT23 = 0x800000,
	BIT24 = 0x1000000
}
