/*
 * InventoryCount is another name for Inventory, and both equal 1.
 */
namespace Brinevex.Pos.Core.Models
{
    public enum EditorType
    {
        Default = 0,
        Inventory = 1,
        InventoryCount = Inventory
    }
}
