namespace GraphConnector.Models
{
    /// <summary>
    /// Immutable pair of a Graph user id and an admin flag; both are fixed by the constructor and
    /// exposed read-only.
    /// </summary>
    public class GraphUserInfo
    {
        private readonly string _graphUserId;
        private readonly bool _isMFilesAdmin;

        public string GraphUserId => _graphUserId;
        public bool IsMFilesAdmin => _isMFilesAdmin;

        public GraphUserInfo(
            string graphUserId,
            bool isMFilesAdmin)
        {
            _graphUserId = graphUserId;
            _isMFilesAdmin = isMFilesAdmin;
        }
    }
}
