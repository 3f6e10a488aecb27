/*
 * Thrown by BinaryLogFileReader when a record's marker bytes do not match.
 */
using System;

namespace Weltezo.UsbExpert
{
	public class LogReadException : ApplicationException
	{
		public LogReadException(string message) : base(message)
		{
		}
	}
}
