namespace InstalatorCore.Components.DatabaseEntities
{
    /// <summary>
    /// Links a product to a component it depends on; the two flags control whether the dependency
    /// is selected automatically or the user is asked.
    /// </summary>
    public class Depends
    {
        /// <summary>
        ///  Primary Key 
        /// </summary>
        public int Id { get; set; }
        ///<summary>
        /// Identity specifying of component
        ///</summary>
        public int ProductId { get; set; }
        ///<summary>
        /// Identity specifying of component dependency
        ///</summary>
        public int DependencyId { get; set; }
        public bool AutoSelection { get; set; }
        public bool PromptSelection { get; set; }
    }
}
