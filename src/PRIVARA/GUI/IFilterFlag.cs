namespace PRIVARA.GUI
{
    /// <summary>
    /// Abstract toolstrip item for multiple selection pull down menus
    /// </summary>
    internal interface IFilterFlag
    {
        int FilterFlagValue { get; set; }
    }
}
