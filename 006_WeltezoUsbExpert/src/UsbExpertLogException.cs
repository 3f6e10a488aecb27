/*
 * Wraps an exception as a logging failure, copying its message and keeping it as the inner
 * exception. A null argument throws when Message is read.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;

using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// UsbExpert Logging Exception 
	/// </summary>
	public class UsbExpertLogException : ApplicationException
	{
		public UsbExpertLogException(Exception innerException)
			: base(innerException.Message, innerException)
		{
		}
	}
}
