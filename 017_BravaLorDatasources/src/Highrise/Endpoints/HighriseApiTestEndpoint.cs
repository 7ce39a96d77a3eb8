/*
 * Checks that a Highrise connection works by requesting account.xml with the given base URI and
 * token. Authorization failures pass through unchanged, and any other exception is wrapped in a
 * DatasourceEndpointException. Every paging and replication member throws NotSupportedException.
 */
using BravaLor.Datasources.Exceptions;
using BravaLor.Datasources.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.Highrise.Endpoints
{
    class HighriseApiTestEndpoint : HighriseApiEndpoint
    {
        public HighriseApiTestEndpoint(string BaseUri, string Token)
            : base(BaseUri, Token)
            { }

        public void Test()
        {
            try
            {
                // The response is discarded; only whether this call throws matters.
                requestXmlData("account.xml");
            }
            catch (DatasourceNotAuthorizedException)
            {
                // Rethrown with its own type, so callers can tell a rejected token apart from
                // other failures.
                throw;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the inner exception and its stack trace are dropped.
                throw new DatasourceEndpointException("Exception in Test(): " + ex.Message);
            }
        }

        public override bool HasNext
        {
            get { throw new NotSupportedException(); }
        }

        public override int RecordsPerRequest
        {
            get { throw new NotSupportedException(); }
        }

        public override IEnumerable<NumberReplicationDataRecord> GetNextNumberReplicationData(int count)
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<string> GetNextJsonReplicationData(int count)
        {
            throw new NotSupportedException();
        }
    }
}
