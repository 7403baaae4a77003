// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the access control list (data: Data/access.xml): AMT_AuthorizationService
// keeps each user entry as an AclEntry instance of the model (key Handle: DigestUsername or
// KerberosUserSid, AccessPermission, Realms) and keeps Model.Users, the accounts the Digest check
// accepts, in step: a digest user's DigestPassword (Base64 of the MD5 of "name:realm:password")
// is stored there as its HA1. The admin is the account of Model.Users that no entry names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmtDevice.Handlers
{
    /// <summary>The access control list: the admin and the user entries of AMT_AuthorizationService.</summary>
    [Handlers]
    public static class Acl
    {
        /// <summary>The model class of the user entries.</summary>
        public const string EntryClass = "AclEntry";
        private const string InvalidName = "12"; // 0xC
        private const string InvalidParameter = "36"; // 0x24
        private const string InvalidHandle = "43"; // 0x2B
        private const int HandlesPerCall = 50;

        public static void Register(Registry r)
        {
            const string service = "AMT_AuthorizationService";
            r.Method(service, "GetAdminAclEntry", GetAdminAclEntry);
            r.Method(service, "SetAdminAclEntryEx", SetAdminAclEntryEx);
            r.Method(service, "EnumerateUserAclEntries", EnumerateUserAclEntries);
            r.Method(service, "GetUserAclEntryEx", GetUserAclEntryEx);
            r.Method(service, "AddUserAclEntryEx", AddUserAclEntryEx);
            r.Method(service, "UpdateUserAclEntryEx", UpdateUserAclEntryEx);
            r.Method(service, "RemoveUserAclEntry", RemoveUserAclEntry);
        }

        private static void GetAdminAclEntry(Context ctx)
        {
            ctx.Output["Username"] = Admin(ctx.Model);
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>Renames the admin and sets its password; a name that an entry has is refused.</summary>
        private static void SetAdminAclEntryEx(Context ctx)
        {
            string name = ctx.Input["Username"];
            string ha1 = Ha1(ctx.Input["DigestPassword"]);
            if (ha1 == null)
                ctx.Output["ReturnValue"] = InvalidParameter;
            else if (string.IsNullOrEmpty(name) || Entries(ctx.Model).Any(e => e["DigestUsername"] == name))
                ctx.Output["ReturnValue"] = InvalidName;
            else
            {
                ctx.Model.Users.Remove(Admin(ctx.Model));
                ctx.Model.Users[name] = ha1;
                ctx.Output["ReturnValue"] = "0";
            }
        }

        /// <summary>The handles from the 1-based StartIndex on, at most 50 a call.</summary>
        private static void EnumerateUserAclEntries(Context ctx)
        {
            List<Instance> entries = Entries(ctx.Model).ToList();
            if (!int.TryParse(ctx.Input["StartIndex"], out int start) || start < 1)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            List<string> handles = entries.Skip(start - 1).Take(HandlesPerCall).Select(e => e["Handle"]).ToList();
            ctx.Output["TotalCount"] = entries.Count.ToString();
            ctx.Output["HandlesCount"] = handles.Count.ToString();
            foreach (string handle in handles)
                ctx.Output.Add("Handles", handle);
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>The entry's name or SID (the other one nil), access and realms.</summary>
        private static void GetUserAclEntryEx(Context ctx)
        {
            Instance entry = Entry(ctx);
            if (entry == null)
                return;
            ctx.Output.Set("DigestUsername", new Value { Text = entry["DigestUsername"] });
            ctx.Output.Set("KerberosUserSid", new Value { Text = entry["KerberosUserSid"] });
            ctx.Output["AccessPermission"] = entry["AccessPermission"];
            foreach (Value realm in entry.Values("Realms"))
                ctx.Output.Add("Realms", realm);
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>Adds a digest (name and password) or Kerberos (SID) entry; a name or SID in use is refused.</summary>
        private static void AddUserAclEntryEx(Context ctx)
        {
            Instance entry = new Instance(EntryClass) { Keys = { "Handle" } };
            entry["Handle"] = (Entries(ctx.Model).Select(e => int.Parse(e["Handle"])).DefaultIfEmpty(0).Max() + 1).ToString();
            if (Fill(ctx, entry))
            {
                ctx.Model.Add(entry);
                ctx.Output["Handle"] = entry["Handle"];
            }
        }

        /// <summary>Replaces the name or SID, password, access and realms of the entry.</summary>
        private static void UpdateUserAclEntryEx(Context ctx)
        {
            Instance entry = Entry(ctx);
            if (entry != null)
                Fill(ctx, entry);
        }

        private static void RemoveUserAclEntry(Context ctx)
        {
            Instance entry = Entry(ctx);
            if (entry == null)
                return;
            if (entry["DigestUsername"] != null)
                ctx.Model.Users.Remove(entry["DigestUsername"]);
            ctx.Model.Remove(entry);
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Writes the inputs into the entry (and its account into Model.Users) and sets
        /// ReturnValue; false, with the entry unchanged, when they are refused.
        /// </summary>
        private static bool Fill(Context ctx, Instance entry)
        {
            Model model = ctx.Model;
            Instance input = ctx.Input;
            string name = input["DigestUsername"], sid = input["KerberosUserSid"];
            string ha1 = name != null ? Ha1(input["DigestPassword"]) : null;
            IEnumerable<Instance> others = Entries(model).Where(e => e != entry);
            string status = null;
            if ((name == null) == (sid == null) || !uint.TryParse(input["AccessPermission"], out uint _)
                || (name != null && ha1 == null) || (sid != null && !IsBase64(sid)))
                status = InvalidParameter;
            else if (name != null && (name.Length == 0 || name == Admin(model) || others.Any(e => e["DigestUsername"] == name)))
                status = InvalidName;
            else if (sid != null && others.Any(e => e["KerberosUserSid"] == sid))
                status = InvalidName;
            if (status != null)
            {
                ctx.Output["ReturnValue"] = status;
                return false;
            }
            if (entry["DigestUsername"] != null)
                model.Users.Remove(entry["DigestUsername"]);
            entry.Remove("DigestUsername");
            entry.Remove("KerberosUserSid");
            if (name != null)
            {
                entry["DigestUsername"] = name;
                model.Users[name] = ha1;
            }
            else
                entry["KerberosUserSid"] = sid;
            entry["AccessPermission"] = input["AccessPermission"];
            entry.Set("Realms", input.Values("Realms").ToArray());
            ctx.Output["ReturnValue"] = "0";
            return true;
        }

        /// <summary>The entry of the input Handle, or null with ReturnValue set to InvalidHandle.</summary>
        private static Instance Entry(Context ctx)
        {
            Instance entry = Entries(ctx.Model).FirstOrDefault(e => e["Handle"] == ctx.Input["Handle"]);
            if (entry == null)
                ctx.Output["ReturnValue"] = InvalidHandle;
            return entry;
        }

        private static IEnumerable<Instance> Entries(Model model)
        {
            return model.OfClass(EntryClass);
        }

        /// <summary>The admin: the account of Model.Users that no digest entry names.</summary>
        public static string Admin(Model model)
        {
            HashSet<string> users = new HashSet<string>(Entries(model).Select(e => e["DigestUsername"]).Where(n => n != null));
            return model.Users.Keys.FirstOrDefault(n => !users.Contains(n));
        }

        /// <summary>The Model.Users value of a DigestPassword (Base64 of 16 bytes), or null when it is not one.</summary>
        private static string Ha1(string digestPassword)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(digestPassword ?? "");
                return bytes.Length == 16 ? Model.HA1Prefix + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant() : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static bool IsBase64(string text)
        {
            try
            {
                return Convert.FromBase64String(text).Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
