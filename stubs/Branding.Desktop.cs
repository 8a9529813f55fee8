// Stand-in for the maker's Branding.Desktop library: the brand settings, read from their JSON file
// in the data directory.
using Utilizr;

namespace Branding.Desktop
{
    public class Config : Loadable<Config>
    {
        public string BrandName { get; set; } = "EngineApp";
    }
}
