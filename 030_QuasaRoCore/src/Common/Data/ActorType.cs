namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The actor type.
    /// </summary>
    public enum ActorType
    {
        /// <summary>
        /// The system.
        /// </summary>
        System = 0,

        /// <summary>
        /// The quasaro user.
        /// </summary>
        QuasaRoUser = 1,

        /// <summary>
        /// The consent user.
        /// </summary>
        ConsentUser,
        User = QuasaRoUser
    }
}
