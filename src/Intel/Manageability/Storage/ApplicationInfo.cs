/*
 * Describes a registered application by its enterprise, vendor and application names, a UUID and a
 * storage handle. Equals prefers the handle when both sides mark it valid and otherwise compares
 * the four identity fields. The == and != operators route through Equals after a null check.
 */
namespace Intel.Manageability.Storage
{
  using System;
  using Intel.Manageability.Exceptions;
  using System.Dynamic;

#pragma warning disable 1591
  [Obsolete("ApplicationInfo class has been deprecated.", false)]
  internal class ApplicationInfo: IApplicationInfo
  {
    public string Enterprise
    {
      internal set;
      get;
    }

    public string Vendor
    {
      internal set;
      get;
    }

    public string Application
    {
      internal set;
      get;
    }

    public Guid UUID
    {
      internal set;
      get;
    }

    public UInt32 Handle
    {
      internal set;
      get;
    }

    /// <summary>
    /// Tells Equals whether Handle can serve as the identity; when either side has it false, the
    /// names and the UUID are compared instead.
    /// </summary>
    public bool HandleValid
    {
      internal set;
      get;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      ApplicationInfo i = obj as ApplicationInfo;
      // Example: two instances whose handles are both valid and both 7 are equal even if their
      // vendor strings differ; if either handle is invalid, all three names and the UUID must
      // match.
      if ((object)i != null && HandleValid && i.HandleValid)
        return Handle == i.Handle;

      else return(
        (object)i != null &&
        Enterprise == i.Enterprise &&
        Vendor == i.Vendor &&
        Application == i.Application &&
        UUID == i.UUID);
    }

    public static bool operator ==(ApplicationInfo left, ApplicationInfo right)
    {
      if ((object)left == null)
        return (object)right == null;

      return left.Equals(right);
    }

    public static bool operator !=(ApplicationInfo left, ApplicationInfo right)
    {
      if ((object)left == null)
        return (object)right != null;

      return !left.Equals(right);
    }

    internal ApplicationInfo(string enterprise, string vendor, string application, Guid uuid, UInt32 handle, bool handleValid)
    {
      try
      {
        // Enterprise may be empty, while vendor and application must be non-empty; each is capped
        // at its own maximum length.
        StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
        StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
        StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "ApplicationInfo", sme.MachineOrigin, sme.Failure, sme.Tip, sme.PT_STATUS);
      }

      Enterprise = enterprise;
      Vendor = vendor;
      Application = application;
      UUID = uuid;
      Handle = handle;
      HandleValid = handleValid;
    }
  }
#pragma warning restore 1591
}
