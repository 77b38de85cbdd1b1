/*
 * Names the kind of workspace edit under way: insert, update or save-as.
 */
namespace TellaLor.Pages
{
    public enum WorkspaceEditType
    {
        Insert,
        Update,
        SaveAs
    }






}
