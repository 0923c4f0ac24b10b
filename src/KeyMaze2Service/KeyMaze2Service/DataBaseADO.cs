/*
 * Declares a class whose only member is an empty public constructor.
 */
namespace KeyMaze2Service
{
    public class DataBaseADO
    {

        public DataBaseADO()
        {
        }

    }
}
