/*
 * EventsEOI holds nothing and has only an empty constructor. EventsWSMan turns the
 * fast-call-for-help setting on or off by invoking RequestStateChange on the user-initiated
 * connection service. It sends the numeric value of the FastCallForHelp flag as RequestedState and
 * reports both a non-zero return value and a WS-Man failure as ManageabilityException.
 */
using Intel.Management.Wsman;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Events;
using Intel.Manageability.WSManagement;
using System;

namespace HLAPI.Events
{
    /// <summary>
    /// Class to Provide package info for EOI.
    /// </summary>
    internal class EventsEOI
    {
        /// <summary>
        /// cosntructor
        /// </summary>
        public EventsEOI()
        {
        }
    }

    internal class EventsWSMan : BaseImpl
    {
        private IWsmanConnection connection;
        private string version;
        private AMTInstanceManager amt;

        /// <summary>
        /// constructor
        /// </summary>
        public EventsWSMan(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            amt = amtInstanceManager;
            connection = amt.WsManConnection;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
        }

        /// <summary>
        /// Enable CILA
        /// </summary>
        /// <param name="flag">flag indicating whether to enable CILA or not</param>
        public void EnableCILA(FastCallForHelp flag)
        {
            //perform operation
            IManagedReference requestRef;
            IManagedInstance methodInput;
            IManagedInstance returnVal;

            try
            {
                requestRef = connection.NewReference("SELECT * FROM AMT_UserInitiatedConnectionService WHERE Name='Intel(r) AMT User Initiated Connection Service'");
                methodInput = requestRef.CreateMethodInput("RequestStateChange");
                // The enum is cast to ushort and sent as decimal text, so the FastCallForHelp
                // numeric values are exactly what the device receives.
                methodInput.SetProperty("RequestedState", ((ushort)flag).ToString());
                // ReturnValue is compared as text with "0", so any other value, such as "1",
                // throws. A null result would fail on the property read.
                returnVal = requestRef.InvokeMethod(methodInput);

                //check return value
                if (returnVal.GetProperty("ReturnValue").ToString().CompareTo("0") != 0)
                    throw new ManageabilityException("Failed to set the requested flag.");
            }
            catch (WsmanException ex)
            {
                // WS-Man failures get the same message as a rejected request, with the original
                // exception kept as the inner exception.
                throw new ManageabilityException("Failed to set the requested flag.", ex);
            }

            return;
        }
    }
}
