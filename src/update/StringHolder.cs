/*
 * Mutable holder for one public string field, with no behavior of its own.
 */
using System;
using System.Net.Http;

namespace sp_net_client.update
{
    class StringHolder
    {
        public String value;
    }
}
