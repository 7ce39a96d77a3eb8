/*
 * Turns an IEndpointConnector into a datasource that reads its endpoints one after another.
 * DatasourcePrepareForRead resets state and opens the first endpoint. Each DatasourceReadNextData
 * call pulls tokens from the connector, turns them into rows through the subclass's
 * ProcessEndpointData, and buffers them in simpleData before handing out at most Portion rows.
 * Connector progress events are summed across endpoints before being passed on, and
 * InitializeConnector must run before any read because the connector field is used there directly.
 */
namespace BravaLor.Datasources.RUS2015
{
    using BravaLor.Datasources.RUS2015.Events;
    using BravaLor.Datasources.RUS2015.Interface;
    using BravaLor.Datasources.RUS2015.Support;
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    public abstract class SimpleEndpointConnectorDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Rows already processed but not yet handed out; it can grow past Portion because a whole
        /// connector read is added at once.
        /// </summary>
        private List<Object> simpleData;

        private IEndpointConnector connector;
        private IEnumerator<object> _endpointEnumerator;
        private bool endpointsDone;
        /// <summary>
        /// Latest figures reported for the current endpoint, which are folded into progress and
        /// totalRecords when that endpoint finishes.
        /// </summary>
        private int endpointProgress = 0;
        private int? endpointTotalRecords;
        private int progress = 0;
        private int? totalRecords;

        protected const string constIdentifier = "Identifier";
        protected const string constDisplayName = "DisplayName";
        protected const string constPhoneNumber = "PhoneNumber";
        protected const string constPhoneLabel = "PhoneLabel";
        protected const string constType = "Type";
        protected const string constPopUpUri = "PopUpUri";

        protected abstract IEnumerable<Object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint);

        protected void InitializeConnector (IEndpointConnector Connector)
        {
            connector = Connector;
            // This subscription is what feeds endpoint progress into this datasource's own
            // progress events.
            connector.OnProgressInfo += connector_OnProgressInfo;
        }

        protected IEnumerable<Object> Endpoints() {
            if (connector != null) {
                return connector.Endpoints();
            }
            throw new InvalidOperationException("Initialize Connector before calling Endpoints().");
        }

        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotImplementedException();
        }

        protected override void DatasourcePrepareForRead()
        {
            simpleData = new List<Object>();
            endpointProgress = 0;
            endpointTotalRecords = 0;
            progress = 0;
            totalRecords = 0;
            endpointsDone = false;
            _endpointEnumerator = connector.Endpoints().GetEnumerator();
            // The first endpoint is opened here so the read loop can call ReadNextDataFromEndpoint
            // straight away.
            _endpointEnumerator.MoveNext();
            connector.InitializeEndpoint(_endpointEnumerator.Current);
        }

        protected override IEnumerable<Object> DatasourceReadNextData(int Portion)
        {
            // Reads until the buffer holds a full portion or no endpoint is left; a null read adds
            // nothing, but the loop still checks whether the endpoint has finished.
            while (simpleData.Count < Portion && !endpointsDone)
            {
                var readData = connector.ReadNextDataFromEndpoint(Portion);

                if (readData != null)
                {
                    simpleData.AddRange(ProcessEndpointData(readData, _endpointEnumerator.Current));
                }

                // Go to next endpoint, if current endpoint is ready
                // and there is more endpoints to read automaticly
                // If there is no more endpoints, all endpoints is reades. 
                if (connector.IsFinishedReadingEndpoint())
                {
                    // The finished endpoint's figures carry over into the overall ones.
                    progress += endpointProgress;
                    totalRecords += endpointTotalRecords;
                    endpointProgress = 0;
                    endpointTotalRecords = 0;
                    if (_endpointEnumerator.MoveNext())
                    {
                        connector.InitializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        endpointsDone = true;
                    }
                }
            }

            var maxToTransfer = simpleData.Count;
            var actualPortion = Portion;

            // With Portion 10 and 25 buffered rows, 10 are returned and 15 kept; with 7 buffered,
            // all 7 go out, and FinishedReading is set only if no endpoint remains, so the last
            // call can return fewer rows than Portion.
            if (maxToTransfer <= Portion)
            {
                actualPortion = maxToTransfer;
                // The last row can be from an connected endpoints as its last row.
                // Because FinishedReading can only be set to force readin to stop
                // any stored data must be sent before it fires.
                if (endpointsDone)
                    FinishedReading = true;  
            }
            var datatoTransfer = simpleData.GetRange(0, actualPortion);
            simpleData.RemoveRange(0, actualPortion);

            return datatoTransfer;
        }

        protected override void DatasourceFinalize()
        {
            simpleData = null;
        }

        private void connector_OnProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {

            // For example, after endpoint A ended at 100 of 100, a report of 30 of 50 from
            // endpoint B is passed on as 130 of 150.
            endpointProgress = e.Progress;
            endpointTotalRecords = e.TotalRecords;
            // Progress and totalRecords hold the figures of the endpoints already finished.
            fireProgressInfo("Reading data from endpoint", progress + endpointProgress, totalRecords + endpointTotalRecords);
        }
    }
}
