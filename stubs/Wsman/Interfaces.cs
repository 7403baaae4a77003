// Stand-in for the WS-Management client library (Intel.Management.Wsman): the interfaces the
// library calls. The working client is WsmanConnection and the classes beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Intel.Management.Wsman
{
    /// <summary>A connection to one WS-Management service (an address and credentials).</summary>
    public interface IWsmanConnection : IDisposable
    {
        string Address { get; set; }
        string Username { get; set; }
        SecureString Password { get; set; }
        /// <summary>"Digest" or "Negotiate".</summary>
        string AuthenticationScheme { get; set; }
        IWsmanConnectionOptions Options { get; }
        /// <summary>The fault of the last failed call, or an empty fault.</summary>
        IWsmanFault LastError { get; }

        /// <summary>
        /// A reference from "SELECT * FROM Class [WHERE Key='value']" or a bare class name
        /// (selectors can then be added).
        /// </summary>
        IManagedReference NewReference(string query);

        /// <summary>A new instance from a class name, "Datetime", "Interval" or element XML.</summary>
        IManagedInstance NewInstance(string classNameOrXml);
    }

    public interface IWsmanConnectionOptions
    {
        X509Certificate ClientCertificate { get; set; }
        /// <summary>Milliseconds.</summary>
        int Timeout { get; set; }
        bool AcceptSelfSignedCertificate { get; set; }
        string ProxyAddress { get; set; }
        string ProxyUser { get; set; }
        SecureString ProxyPassword { get; set; }
        bool UseDigestMasterPassword { get; set; }
    }

    public interface IWsmanFault
    {
        /// <summary>The fault's subcode and detail text.</summary>
        string Code { get; }
        string Reason { get; }
    }

    /// <summary>An endpoint reference: a resource URI and its selectors.</summary>
    public interface IManagedReference
    {
        string ResourceUri { get; }
        string Xml { get; }
        void AddSelector(string name, object value);
        /// <summary>WS-Transfer Get; null when the service returns no instance.</summary>
        IManagedInstance Get();
        IManagedInstance Put(IManagedInstance instance);
        void Delete();
        IManagedInstance CreateMethodInput(string methodName);
        /// <summary>Invokes the method that the input was made for; its output, or null.</summary>
        IManagedInstance InvokeMethod(IManagedInstance input);
        /// <summary>WS-Enumeration; with the SelectorFilter dialect, filtered by this reference's selectors.</summary>
        IWsmanEnumeration Enumerate(string dialect = null, string filter = null);
        /// <summary>
        /// WS-Eventing Subscribe to the events of this resource (e.g. an indication filter): they go
        /// to notifyTo in the delivery mode (a URI) with the reference parameters (or none);
        /// heartbeats is an xs:duration or null; a user name (or null) gives the listener's Digest
        /// credentials. Returns the subscription manager's reference (the new subscription).
        /// </summary>
        IManagedReference Subscribe(string deliveryMode, string notifyTo, IEnumerable<XmlElement> referenceParameters, string heartbeats, string username, string password);
        /// <summary>WS-Eventing Unsubscribe; this is a subscription manager's reference.</summary>
        void Unsubscribe();
    }

    /// <summary>An instance (or method input/output): an element with property elements.</summary>
    public interface IManagedInstance
    {
        string ResourceUri { get; }
        string SimpleName { get; }
        string Text { get; set; }
        string Xml { get; }
        /// <summary>The property's value(s); an item with IsNull when absent, never null.</summary>
        IWsmanItem GetProperty(string name);
        /// <summary>
        /// Sets a property to a string, SecureString, instance or reference; a null value removes
        /// it; a null name with an instance appends the instance as a child.
        /// </summary>
        void SetProperty(string name, object value);
        /// <summary>Adds another value of a property (an array).</summary>
        void AddProperty(string name, object value);
        void RemoveProperty(string name);
        /// <summary>A reference to this instance, with the named properties as selectors.</summary>
        IManagedReference ToReference(string keyNames);
        /// <summary>WS-Transfer Create; the reference to the new instance.</summary>
        IManagedReference Create();
    }

    /// <summary>A property value: text, an embedded instance, a reference, or several of them.</summary>
    public interface IWsmanItem : IEnumerable
    {
        bool IsNull { get; }
        bool IsArray { get; }
        int Count { get; }
        IWsmanItem Item(int index);
        IManagedInstance Object { get; }
        IManagedReference Ref { get; }
        bool IsA(string className);
    }

    public interface IWsmanEnumeration : IEnumerable
    {
        bool HasNext { get; }
        IWsmanItem Next();
    }
}
