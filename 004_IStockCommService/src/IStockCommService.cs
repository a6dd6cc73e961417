using System;
using System.ServiceModel;
using System.Threading.Tasks;
using IStockCommService.Helpers;
using System.Runtime.Serialization;

namespace IStockCommService
{
    /// <summary>
    /// Duplex contract: clients must connect over a binding that supports callbacks and supply an
    /// IWSServiceCallback implementation, which the service calls back on.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IWSServiceCallback))]
    public interface IWSService
    {

        /// <summary>
        /// One-way, so the caller gets no reply or fault from this call; the echoed text only comes
        /// back through OnMessage on the callback.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        Task Message(string message);

        /// <summary>
        /// Gets the data described by value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.String.</returns>
        [OperationContract]
        string GetData(int value);

        /// <summary>
        /// Gets the data using data contract.
        /// </summary>
        /// <param name="composite">The composite.</param>
        /// <returns>CompositeType.</returns>
        [OperationContract]
        CompositeType GetDataUsingDataContract(CompositeType composite);

    }

    /// <summary>
    /// Implemented by the client; the service reaches it through the callback channel of the
    /// current operation.
    /// </summary>
    public interface IWSServiceCallback
    {
        /// <summary>
        /// One-way, so sending the callback does not wait for the client to handle it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        Task OnMessage(string Message);

    }

    /// <summary>
    /// Class CompositeType.
    /// </summary>
    [DataContract]
    public class CompositeType
    {
        /// <summary>
        /// The boolean value
        /// </summary>
        bool boolValue = true;
        /// <summary>
        /// The string value
        /// </summary>
        string stringValue = "Hello ";

        /// <summary>
        /// Gets or sets the boolean value.
        /// </summary>
        /// <value><c>true</c> if [boolean value]; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }

        /// <summary>
        /// Gets or sets the string value.
        /// </summary>
        /// <value>The string value.</value>
        [DataMember]
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
    }

}
