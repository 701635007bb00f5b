/*
 * Exception raised when a requested certificate cannot be found.
 */
using System;

namespace sp_net_client.error
{
	class CertificateNotFoundException : Exception
	{
		public CertificateNotFoundException(String message) : base(message)
		{
		}
	}
}
