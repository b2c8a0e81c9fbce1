namespace DallaRex.Services.Security;

/// <summary>Restricțiile de sistem: Task Manager și Panoul de Control.</summary>
public interface ISystemRestrictionService
{
    void ApplyAllRestrictions(bool blocked);
    (bool Success, string Message) SetTaskManagerBlocked(bool blocked);
    (bool Success, string Message) SetControlPanelBlocked(bool blocked);
    bool QueryTaskManagerStatus();
    bool QueryControlPanelStatus();
}
