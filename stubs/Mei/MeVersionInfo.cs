// Stand-in for the ME interface library's version type (Intel.Management.Mei.MeVersionInfo):
// only what the library calls, a firmware version kept as the text the device reported.
namespace Intel.Management.Mei
{
    public class MeVersionInfo
    {
        private readonly string _text;

        public MeVersionInfo(string version)
        {
            _text = version;
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
