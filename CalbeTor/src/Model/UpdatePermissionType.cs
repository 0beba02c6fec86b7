/*
 * Update permission values, where NA is the default in UpdateManagementData records.
 */
namespace CalbeTor.Model
{
    public enum UpdatePermissionType
    {
        NA = -1000,
        Always = 0,
        No = 2
    }
}
