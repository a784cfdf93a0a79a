using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MisaLio.Api.Core
{
    public enum OperationStatus
    {
        OK,
        FAILED
    }

    /// <summary>
    /// Outcome of one operation. Data is a flat object of named values, written as JSON or XML
    /// by the serialization mode the operation ran with.
    /// </summary>
    public class OperationResult
    {
        public OperationStatus Status { get; private set; }

        public string Error { get; private set; }

        public string Data { get; private set; }

        public string CorrelationId { get; private set; }

        public void SetCorrelationId(string correlationId)
        {
            CorrelationId = correlationId;
        }

        public void Failed(string error)
        {
            Status = OperationStatus.FAILED;
            Error = error;
        }

        public void Succeeded(IDictionary<string, string> data, SerializationMode serializationMode)
        {
            Status = OperationStatus.OK;
            Data = serializationMode == SerializationMode.XML
                ? new XElement("data", data.Select(item => new XElement(item.Key, item.Value))).ToString(SaveOptions.DisableFormatting)
                : JsonConvert.SerializeObject(data);
        }
    }
}
