// Stand-in for the CAD host's interop types: only the interfaces and members that the add-in
// calls, written from those calls. The host stand-in (stubs/HostStandIn) implements them.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        string GetCurrentLanguage();
        string RevisionNumber();
        /// <summary>Names the object whose methods the command items call back.</summary>
        bool SetAddinCallbackInfo2(int instance, object callbacks, int cookie);
        ICommandManager GetCommandManager(int cookie);
    }

    public interface ICommandManager
    {
        /// <summary>The user ids of the group's items as stored at the previous load.</summary>
        bool GetGroupDataFromRegistry(int userId, out object ids);
        ICommandGroup CreateCommandGroup2(int userId, string title, string tooltip, string hint,
            int position, bool ignorePreviousVersion, ref int errors);
        bool RemoveCommandGroup2(int userId, bool runtimeOnly);
        /// <summary>Null when the document type has no tab of that name.</summary>
        ICommandTab GetCommandTab(int docType, string name);
        ICommandTab AddCommandTab(int docType, string name);
        bool RemoveCommandTab(ICommandTab tab);
    }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        /// <summary>Returns the item's index in the group, or -1.</summary>
        int AddCommandItem2(string name, int imageIndex, string hint, string tooltip, int position,
            string callback, string enableMethod, int userId, int menuToolbarOption);
        int get_CommandID(int index);
        bool Activate();
    }

    public interface ICommandTab
    {
        ICommandTabBox AddCommandTabBox();
    }

    public interface ICommandTabBox
    {
        bool AddCommands(int[] commandIds, int[] textTypes);
    }
}
