// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the methods of the third-party data storage service and of its
// administration service. The state lives in the model as instances of the stand-in's own
// Storage* classes (Data/storage.xml): settings, enterprises, partner applications, registered
// applications, sessions, blocks and permissions groups. Every method answers ReturnValue 0 or
// a PT_STATUS number; locks conflict only between different applications and are released when
// the session that took them ends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmtDevice.Handlers
{
    [Handlers]
    public static class Storage
    {
        private const string Service = "AMT_ThirdPartyDataStorageService";
        private const string AdminService = "AMT_ThirdPartyDataStorageAdministrationService";

        private const string Settings = "StorageSettings";
        private const string Enterprise = "StorageEnterprise";
        private const string Partner = "StoragePartnerApplication";
        private const string Application = "StorageApplication";
        private const string Session = "StorageSession";
        private const string Block = "StorageBlock";
        private const string Group = "StoragePermissionsGroup";

        // PT_STATUS numbers (src/Intel/Manageability/ErrorCodes/PT_STATUS.cs).
        private const uint InvalidRegistrationData = 0x9;
        private const uint ApplicationDoesNotExist = 0xA;
        private const uint NotEnoughStorage = 0xB;
        private const uint InvalidName = 0xC;
        private const uint BlockDoesNotExist = 0xD;
        private const uint InvalidByteOffset = 0xE;
        private const uint InvalidByteCount = 0xF;
        private const uint NotPermitted = 0x10;
        private const uint NotOwner = 0x11;
        private const uint BlockLockedByOther = 0x12;
        private const uint InvalidGroupPermissions = 0x14;
        private const uint GroupDoesNotExist = 0x15;
        private const uint InvalidParameter = 0x24;
        private const uint InvalidHandle = 0x2B;
        private const uint Duplicate = 0x80A;

        /// <summary>Group permissions: read, read and write.</summary>
        private const uint Read = 1;
        private const uint ReadWrite = 2;
        /// <summary>Member handles that stand for every application with the owner's vendor and application name, or vendor and enterprise.</summary>
        private const uint ApplicationFilter = 0xFFFFFFF0;
        private const uint VendorFilter = 0xFFFFFFF1;

        /// <summary>A refusal: the handler answers with this PT_STATUS.</summary>
        private class Refused : Exception
        {
            public readonly uint Status;

            public Refused(uint status)
            {
                Status = status;
            }
        }

        public static void Register(Registry r)
        {
            On(r, Service, "GetMTU", ctx => ctx.Output["Mtu"] = Setting(ctx, "Mtu").ToString());
            On(r, Service, "GetWriteEraseLimit", ctx => ctx.Output["WriteEraseLimit"] = Setting(ctx, "WriteEraseLimit").ToString());
            On(r, Service, "RegisterApplication", RegisterApplication);
            On(r, Service, "GetCurrentApplicationHandle", ctx => ctx.Output["ApplicationHandle"] = Caller(ctx)["Handle"]);
            On(r, Service, "GetBytesAvailable", ctx => ctx.Output["BytesAvailable"] = Available(ctx.Model, Caller(ctx)).ToString());
            On(r, Service, "UnregisterApplication", ctx =>
            {
                Caller(ctx);
                EndSessions(ctx.Model, s => s["SessionHandle"] == ctx.Input["SessionHandle"]);
            });
            On(r, Service, "RemoveApplication", RemoveApplication);
            On(r, Service, "GetRegisteredApplications", ctx =>
            {
                Caller(ctx);
                foreach (Instance app in ctx.Model.OfClass(Application))
                    ctx.Output.Add("ApplicationHandles", app["Handle"]);
            });
            On(r, Service, "GetApplicationAttributes", ctx =>
            {
                Caller(ctx);
                Instance app = Find(ctx.Model, Application, "Handle", ctx.Input["ApplicationHandle"], ApplicationDoesNotExist);
                ctx.Output["VendorName"] = app["VendorName"];
                ctx.Output["ApplicationName"] = app["ApplicationName"];
            });
            On(r, Service, "AllocateBlock", AllocateBlock);
            On(r, Service, "DeallocateBlock", ctx =>
            {
                Instance block = OwnBlock(ctx);
                ctx.Model.Instances.RemoveAll(i => i.Class == Group && i["Block"] == block["Handle"]);
                ctx.Model.Remove(block);
            });
            On(r, Service, "GetAllocatedBlocks", ctx =>
            {
                Instance caller = Caller(ctx);
                Instance owner = Find(ctx.Model, Application, "Handle", ctx.Input["BlockOwnerApplication"], ApplicationDoesNotExist);
                // Hidden blocks are listed to their owner only.
                foreach (Instance block in ctx.Model.OfClass(Block).Where(b => b["Owner"] == owner["Handle"]))
                    if (owner == caller || !Flag(block["Hidden"]))
                        ctx.Output.Add("BlockHandles", block["Handle"]);
            });
            On(r, Service, "GetBlockAttributes", ctx =>
            {
                Caller(ctx);
                Instance block = BlockOf(ctx);
                ctx.Output["BlockSize"] = block["Size"];
                ctx.Output["BlockHidden"] = Flag(block["Hidden"]) ? "true" : "false";
                ctx.Output["BlockName"] = block["Name"];
            });
            On(r, Service, "SetBlockName", ctx =>
            {
                Instance block = OwnBlock(ctx);
                block["Name"] = Name(ctx, "BlockName", 32);
            });
            On(r, Service, "SetBlockVisibility", ctx =>
            {
                Instance block = OwnBlock(ctx);
                block["Hidden"] = Bool(ctx, "BlockHidden") ? "true" : "false";
            });
            On(r, Service, "ReadBlock", ReadBlock);
            On(r, Service, "WriteBlock", WriteBlock);
            On(r, Service, "LockBlock", ctx =>
            {
                Instance caller = Caller(ctx);
                Instance block = Accessible(ctx, caller, ReadWrite);
                NotLockedByOther(ctx.Model, block, caller);
                block["LockedBy"] = ctx.Input["SessionHandle"];
            });
            On(r, Service, "UnlockBlock", ctx =>
            {
                Instance caller = Caller(ctx);
                Instance block = Accessible(ctx, caller, ReadWrite);
                NotLockedByOther(ctx.Model, block, caller);
                block.Remove("LockedBy");
            });
            On(r, Service, "AddPermissionsGroup", ctx =>
            {
                Instance block = OwnBlock(ctx);
                string name = Name(ctx, "GroupName", 16);
                uint permissions = Permissions(ctx);
                Instance group = new Instance(Group) { Keys = ctx.Model.KeysOf(Group) };
                group["Handle"] = NextHandle(ctx.Model);
                group["Block"] = block["Handle"];
                group["Name"] = name;
                group["Permissions"] = permissions.ToString();
                ctx.Model.Add(group);
                ctx.Output["PermissionsGroupHandle"] = group["Handle"];
            });
            On(r, Service, "RemovePermissionsGroup", ctx => ctx.Model.Remove(GroupOf(ctx, OwnBlock(ctx))));
            On(r, Service, "GetPermissionsGroups", ctx =>
            {
                Caller(ctx);
                Instance block = BlockOf(ctx);
                foreach (Instance group in ctx.Model.OfClass(Group).Where(g => g["Block"] == block["Handle"]))
                    ctx.Output.Add("PermissionsGroupHandles", group["Handle"]);
            });
            On(r, Service, "GetPermissionsGroupAttributes", ctx =>
            {
                Caller(ctx);
                Instance group = GroupOf(ctx, BlockOf(ctx));
                ctx.Output["GroupName"] = group["Name"];
                ctx.Output["GroupPermissions"] = group["Permissions"];
            });
            On(r, Service, "SetPermissionsGroupName", ctx =>
            {
                Instance group = GroupOf(ctx, OwnBlock(ctx));
                group["Name"] = Name(ctx, "GroupName", 16);
            });
            On(r, Service, "SetPermissionsGroupPermissions", ctx =>
            {
                Instance group = GroupOf(ctx, OwnBlock(ctx));
                group["Permissions"] = Permissions(ctx).ToString();
            });
            On(r, Service, "AddPermissionsGroupMembers", ctx =>
            {
                Instance group = GroupOf(ctx, OwnBlock(ctx));
                List<string> members = Members(ctx);
                if (members.Any(m => m != ApplicationFilter.ToString() && m != VendorFilter.ToString()
                        && Find(ctx.Model, Application, "Handle", m, 0) == null))
                    throw new Refused(ApplicationDoesNotExist);
                foreach (string member in members.Where(m => !group.Values("Member").Any(v => v.Text == m)))
                    group.Add("Member", member);
            });
            On(r, Service, "RemovePermissionsGroupMembers", ctx =>
            {
                Instance group = GroupOf(ctx, OwnBlock(ctx));
                List<string> members = Members(ctx);
                group.Properties.RemoveAll(p => p.Name == "Member" && members.Contains(p.Value.Text));
            });
            On(r, Service, "GetPermissionsGroupMembers", ctx =>
            {
                Caller(ctx);
                Instance group = GroupOf(ctx, BlockOf(ctx));
                foreach (Value member in group.Values("Member"))
                    ctx.Output.Add("MemberHandles", member.Text);
            });

            On(r, AdminService, "GetEnterprises", ctx =>
            {
                foreach (Instance enterprise in ctx.Model.OfClass(Enterprise))
                    ctx.Output.Add("EnterpriseNames", enterprise["Name"]);
            });
            On(r, AdminService, "GetStorageStatistics", ctx =>
            {
                ctx.Output["BytesCapacity"] = Setting(ctx, "BytesCapacity").ToString();
                ctx.Output["BytesInUse"] = InUse(ctx.Model).ToString();
            });
            On(r, AdminService, "AddEnterprise", ctx =>
            {
                string name = Name(ctx, "EnterpriseName", 64);
                if (ctx.Model.OfClass(Enterprise).Any(e => e["Name"] == name))
                    throw new Refused(Duplicate);
                Instance enterprise = new Instance(Enterprise) { Keys = ctx.Model.KeysOf(Enterprise) };
                enterprise["Name"] = name;
                ctx.Model.Add(enterprise);
            });
            On(r, AdminService, "AddPartnerApplication", ctx =>
            {
                string vendor = Name(ctx, "VendorName", 64);
                string application = Name(ctx, "ApplicationName", 64);
                uint size = UInt(ctx, "AllocationSize");
                if (PartnerOf(ctx.Model, vendor, application) != null)
                    throw new Refused(Duplicate);
                Instance partner = new Instance(Partner) { Keys = ctx.Model.KeysOf(Partner) };
                partner["VendorName"] = vendor;
                partner["ApplicationName"] = application;
                partner["AllocationSize"] = size.ToString();
                ctx.Model.Add(partner);
            });
        }

        /// <summary>Adds a handler that answers ReturnValue 0, or the status of a refusal (with no other output).</summary>
        private static void On(Registry r, string cls, string method, Action<Context> body)
        {
            r.Method(cls, method, ctx =>
            {
                try
                {
                    body(ctx);
                    ctx.Output["ReturnValue"] = "0";
                }
                catch (Refused refused)
                {
                    ctx.Output.Properties.Clear();
                    ctx.Output["ReturnValue"] = refused.Status.ToString();
                }
            });
        }

        /// <summary>Opens a session for the application (uuid, vendor, application, enterprise), registering it on first use.</summary>
        private static void RegisterApplication(Context ctx)
        {
            string uuid = ctx.Input["CallerUUID"];
            string vendor = ctx.Input["VendorName"];
            string application = ctx.Input["ApplicationName"];
            string enterprise = ctx.Input["EnterpriseName"];
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(vendor) || string.IsNullOrEmpty(application)
                || !ctx.Model.OfClass(Enterprise).Any(e => e["Name"] == enterprise))
                throw new Refused(InvalidRegistrationData);
            Instance app = ctx.Model.OfClass(Application).FirstOrDefault(a => a["CallerUUID"] == uuid
                && a["VendorName"] == vendor && a["ApplicationName"] == application && a["EnterpriseName"] == enterprise);
            if (app == null)
            {
                app = new Instance(Application) { Keys = ctx.Model.KeysOf(Application) };
                app["Handle"] = NextHandle(ctx.Model);
                app["CallerUUID"] = uuid;
                app["VendorName"] = vendor;
                app["ApplicationName"] = application;
                app["EnterpriseName"] = enterprise;
                ctx.Model.Add(app);
            }
            Instance session = new Instance(Session) { Keys = ctx.Model.KeysOf(Session) };
            // Session handles in this stub are 32 hex digits taken from a new Guid, while the
            // firmware's RegisterApplication returns SessionHandle as a uint32. The other handlers
            // here only compare the handle as text, so a caller that stores or parses it as a
            // number would fail against this stub.
            session["SessionHandle"] = Guid.NewGuid().ToString("N");
            session["ApplicationHandle"] = app["Handle"];
            ctx.Model.Add(session);
            ctx.Output["SessionHandle"] = session["SessionHandle"];
        }

        /// <summary>Removes the caller's application with its blocks, their groups, its sessions and its group memberships.</summary>
        private static void RemoveApplication(Context ctx)
        {
            Instance app = Caller(ctx);
            string handle = app["Handle"];
            List<string> blocks = ctx.Model.OfClass(Block).Where(b => b["Owner"] == handle).Select(b => b["Handle"]).ToList();
            EndSessions(ctx.Model, s => s["ApplicationHandle"] == handle);
            ctx.Model.Instances.RemoveAll(i => (i.Class == Block && blocks.Contains(i["Handle"]))
                || (i.Class == Group && blocks.Contains(i["Block"])));
            foreach (Instance group in ctx.Model.OfClass(Group))
                group.Properties.RemoveAll(p => p.Name == "Member" && p.Value.Text == handle);
            ctx.Model.Remove(app);
        }

        private static void AllocateBlock(Context ctx)
        {
            Instance app = Caller(ctx);
            string name = Name(ctx, "BlockName", 32);
            uint size = UInt(ctx, "BytesRequested");
            bool hidden = Bool(ctx, "BlockHidden");
            if (size == 0)
                throw new Refused(InvalidByteCount);
            if (size > Available(ctx.Model, app))
                throw new Refused(NotEnoughStorage);
            Instance block = new Instance(Block) { Keys = ctx.Model.KeysOf(Block) };
            block["Handle"] = NextHandle(ctx.Model);
            block["Owner"] = app["Handle"];
            block["Name"] = name;
            block["Hidden"] = hidden ? "true" : "false";
            block["Size"] = size.ToString();
            block["Data"] = "";
            ctx.Model.Add(block);
            ctx.Output["BlockHandle"] = block["Handle"];
        }

        /// <summary>Exactly ByteCount bytes (at most the MTU) from ByteOffset.</summary>
        private static void ReadBlock(Context ctx)
        {
            Instance block = Accessible(ctx, Caller(ctx), Read);
            uint offset = UInt(ctx, "ByteOffset");
            uint count = UInt(ctx, "ByteCount");
            byte[] data = Data(block);
            CheckRange(ctx, data, offset, count);
            byte[] part = new byte[count];
            Array.Copy(data, offset, part, 0, count);
            ctx.Output["Data"] = Convert.ToBase64String(part);
        }

        /// <summary>Writes all of Data (at most the MTU) at ByteOffset unless another application holds the lock.</summary>
        private static void WriteBlock(Context ctx)
        {
            Instance caller = Caller(ctx);
            Instance block = Accessible(ctx, caller, ReadWrite);
            NotLockedByOther(ctx.Model, block, caller);
            uint offset = UInt(ctx, "ByteOffset");
            byte[] written;
            try
            {
                written = Convert.FromBase64String(ctx.Input["Data"] ?? "");
            }
            catch (FormatException)
            {
                throw new Refused(InvalidParameter);
            }
            byte[] data = Data(block);
            CheckRange(ctx, data, offset, (uint)written.Length);
            Array.Copy(written, 0, data, offset, written.Length);
            block["Data"] = Convert.ToBase64String(data);
            ctx.Output["BytesWritten"] = written.Length.ToString();
        }

        private static void CheckRange(Context ctx, byte[] data, uint offset, uint count)
        {
            if (offset >= data.Length)
                throw new Refused(InvalidByteOffset);
            if (count == 0 || count > Setting(ctx, "Mtu") || offset + (ulong)count > (ulong)data.Length)
                throw new Refused(InvalidByteCount);
        }

        /// <summary>The block's bytes: its base64 Data padded with zeros (or cut) to its Size.</summary>
        private static byte[] Data(Instance block)
        {
            byte[] data = Convert.FromBase64String(block["Data"] ?? "");
            Array.Resize(ref data, int.Parse(block["Size"]));
            return data;
        }

        /// <summary>The application of the input SessionHandle.</summary>
        private static Instance Caller(Context ctx)
        {
            Instance session = Find(ctx.Model, Session, "SessionHandle", ctx.Input["SessionHandle"], InvalidHandle);
            return Find(ctx.Model, Application, "Handle", session["ApplicationHandle"], InvalidHandle);
        }

        /// <summary>Ends the matching sessions and releases the locks they hold.</summary>
        private static void EndSessions(Model model, Func<Instance, bool> which)
        {
            List<string> ended = model.OfClass(Session).Where(which).Select(s => s["SessionHandle"]).ToList();
            foreach (Instance block in model.OfClass(Block).Where(b => ended.Contains(b["LockedBy"])))
                block.Remove("LockedBy");
            model.Instances.RemoveAll(i => i.Class == Session && ended.Contains(i["SessionHandle"]));
        }

        private static Instance BlockOf(Context ctx)
        {
            return Find(ctx.Model, Block, "Handle", ctx.Input["BlockHandle"], BlockDoesNotExist);
        }

        /// <summary>The input block, which the caller's application must own.</summary>
        private static Instance OwnBlock(Context ctx)
        {
            Instance caller = Caller(ctx);
            Instance block = BlockOf(ctx);
            if (block["Owner"] != caller["Handle"])
                throw new Refused(NotOwner);
            return block;
        }

        /// <summary>
        /// The input block, which the caller owns or reaches through a group that grants at least
        /// the given permission and has the caller, or a filter that matches it, as a member.
        /// </summary>
        private static Instance Accessible(Context ctx, Instance caller, uint permission)
        {
            Instance block = BlockOf(ctx);
            if (block["Owner"] == caller["Handle"])
                return block;
            Instance owner = Find(ctx.Model, Application, "Handle", block["Owner"], BlockDoesNotExist);
            bool member = ctx.Model.OfClass(Group)
                .Where(g => g["Block"] == block["Handle"] && uint.Parse(g["Permissions"]) >= permission)
                .SelectMany(g => g.Values("Member")).Any(m =>
                    m.Text == caller["Handle"]
                    || (m.Text == ApplicationFilter.ToString() && caller["VendorName"] == owner["VendorName"] && caller["ApplicationName"] == owner["ApplicationName"])
                    || (m.Text == VendorFilter.ToString() && caller["VendorName"] == owner["VendorName"] && caller["EnterpriseName"] == owner["EnterpriseName"]));
            if (!member)
                throw new Refused(NotPermitted);
            return block;
        }

        private static void NotLockedByOther(Model model, Instance block, Instance caller)
        {
            Instance holder = Find(model, Session, "SessionHandle", block["LockedBy"], 0);
            if (holder != null && holder["ApplicationHandle"] != caller["Handle"])
                throw new Refused(BlockLockedByOther);
        }

        private static Instance GroupOf(Context ctx, Instance block)
        {
            Instance group = Find(ctx.Model, Group, "Handle", ctx.Input["PermissionsGroupHandle"], GroupDoesNotExist);
            if (group["Block"] != block["Handle"])
                throw new Refused(GroupDoesNotExist);
            return group;
        }

        private static List<string> Members(Context ctx)
        {
            List<string> members = ctx.Input.Values("MemberHandles").Select(v => v.Text).ToList();
            uint handle;
            if (members.Any(m => !uint.TryParse(m, out handle)))
                throw new Refused(InvalidParameter);
            return members;
        }

        private static uint Permissions(Context ctx)
        {
            uint permissions = UInt(ctx, "GroupPermissions");
            if (permissions != Read && permissions != ReadWrite)
                throw new Refused(InvalidGroupPermissions);
            return permissions;
        }

        /// <summary>Allocation of the application (its partner entry, else the non-partner one) less its blocks, bounded by the free space.</summary>
        private static uint Available(Model model, Instance app)
        {
            Instance partner = PartnerOf(model, app["VendorName"], app["ApplicationName"]);
            long allowance = partner != null ? long.Parse(partner["AllocationSize"]) : Setting(model, "NonPartnerAllocation");
            long own = model.OfClass(Block).Where(b => b["Owner"] == app["Handle"]).Sum(b => long.Parse(b["Size"]));
            long free = Setting(model, "BytesCapacity") - InUse(model);
            return (uint)Math.Max(0, Math.Min(allowance - own, free));
        }

        private static Instance PartnerOf(Model model, string vendor, string application)
        {
            return model.OfClass(Partner).FirstOrDefault(p => p["VendorName"] == vendor && p["ApplicationName"] == application);
        }

        private static long InUse(Model model)
        {
            return model.OfClass(Block).Sum(b => long.Parse(b["Size"]));
        }

        private static uint Setting(Context ctx, string name)
        {
            return Setting(ctx.Model, name);
        }

        private static uint Setting(Model model, string name)
        {
            return uint.Parse(model.Find(Settings, null)[name]);
        }

        /// <summary>The instance of the class whose property has the value, else a refusal with the status (0: null).</summary>
        private static Instance Find(Model model, string cls, string property, string value, uint status)
        {
            Instance found = value == null ? null : model.OfClass(cls).FirstOrDefault(i => i[property] == value);
            if (found == null && status != 0)
                throw new Refused(status);
            return found;
        }

        /// <summary>A handle no application, block or group has had (the last one given is kept in the settings).</summary>
        private static string NextHandle(Model model)
        {
            Instance settings = model.Find(Settings, null);
            uint last = model.Instances.Where(i => i.Class == Application || i.Class == Block || i.Class == Group)
                .Select(i => uint.Parse(i["Handle"])).Concat(new[] { uint.Parse(settings["LastHandle"] ?? "0") }).Max();
            settings["LastHandle"] = (last + 1).ToString();
            return settings["LastHandle"];
        }

        private static string Name(Context ctx, string input, int max)
        {
            string name = ctx.Input[input];
            if (string.IsNullOrEmpty(name) || name.Length > max)
                throw new Refused(InvalidName);
            return name;
        }

        private static uint UInt(Context ctx, string input)
        {
            uint value;
            if (!uint.TryParse(ctx.Input[input], out value))
                throw new Refused(InvalidParameter);
            return value;
        }

        private static bool Bool(Context ctx, string input)
        {
            bool value;
            if (!bool.TryParse(ctx.Input[input], out value))
                throw new Refused(InvalidParameter);
            return value;
        }

        private static bool Flag(string text)
        {
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
