/*
 * Holds an application's identity (enterprise, vendor, application name and UUID) together with a
 * numeric handle and a flag saying whether that handle can be used. The constructor checks the
 * three strings through StorageHelper before any property is assigned, and the properties can be
 * set only from within the assembly. Equality compares handles when both sides have a valid one,
 * and otherwise compares the four identity fields. The == and != operators route through Equals.
 */
using System;
using Intel.Manageability.Storage;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    class ApplicationInfoImpl : IApplicationInfo
    {
        #region IApplicationInfo Members

        public String Enterprise
        {
            get; 
            internal set;
        }

        public String Vendor
        {
            get;
            internal set;
        }

        public String Application
        {
            get;
            internal set;
        }

        public Guid UUID
        {
            get;
            internal set;
        }

        public UInt32 Handle
        {
            get;
            internal set;
        }

        /// <summary>
        /// Decides which rule Equals uses. The handle counts only when this flag is set on both
        /// objects being compared.
        /// </summary>
        public bool HandleValid
        {
            get;
            internal set;
        }

        #endregion

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            ApplicationInfoImpl a = obj as ApplicationInfoImpl;
            if ((object)a == null)
                return false;

            // Compare strictly on enterprise, vendor, application, uuid (if both handles are valid, check for handle enquality)
            if (this.HandleValid && a.HandleValid)
            {
                // When both handles are valid, the names and UUID are not looked at. Two objects
                // with handle 5 are equal even if their vendors differ.
                return (this.Handle == a.Handle);
            }
            else
            {
                // If either handle is invalid, all four identity fields must match. The strings
                // are compared by value.
                return ((this.Enterprise == a.Enterprise) && (this.Vendor == a.Vendor) && (this.Application == a.Application) && (this.UUID == a.UUID));
            }
        }

        public static bool operator ==( ApplicationInfoImpl left, ApplicationInfoImpl right )
        {
            // A null left side is equal only to null.
            if ((object)left == null)
                return (object)right == null;

            return left.Equals(right);
        }

        public static bool operator !=(ApplicationInfoImpl left, ApplicationInfoImpl right)
        {
            if ((object)left == null)
                return (object)right != null;

            return !left.Equals(right);
        }

        internal ApplicationInfoImpl(String enterprise, String vendor, String application, Guid uuid, UInt32 handle, bool handleValid)
        {
            // Enterprise may be empty, but vendor and application may not. Each string is checked
            // against its own maximum length.
            StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
            StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
            StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);

            this.Enterprise = enterprise;
            this.Vendor = vendor;
            this.Application = application;
            this.UUID = uuid;
            this.Handle = handle;
            this.HandleValid = handleValid;
        }
    }
}
