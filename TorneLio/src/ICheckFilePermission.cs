namespace TorneLio
{
    /// <summary>
    /// Platform code asks for storage access; true means it is already granted, otherwise the
    /// answer comes later through the callback.
    /// </summary>
    public interface ICheckFilePermission
    {
        bool CheckPermission(Login.permissionResult permissionResultCallback);
    }
}
