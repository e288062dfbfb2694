namespace RunWatch
{
    /// <summary>
    /// Holds the program's one EvraVexAPI. Every read of evravexServer takes the server addresses
    /// from Globals again through SetServer, so the international/China switch applies to the next
    /// call.
    /// </summary>
    public class ServerController
    {
        private static ServerController _servers = new ServerController();
        private EvraVexAPI _evravexServer = new EvraVexAPI();

        public static ServerController servers
        {
            get
            {
                return _servers;
            }
        }

        public EvraVexAPI evravexServer
        {
            get
            {
                _evravexServer.SetServer();
                return _evravexServer;
            }
        }
    }
}
