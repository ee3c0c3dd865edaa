// Stand-in for the game server link. There is no server here, so a frame's update has nothing to do.
namespace RMI
{
    public class CRmiManager
    {
        public static readonly CRmiManager Instance = new CRmiManager();

        public void Update()
        {
        }
    }
}
