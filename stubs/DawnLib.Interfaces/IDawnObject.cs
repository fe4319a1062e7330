// Stand-in for DawnLib's interfaces assembly (com.github.teamxiaolan.dawnlib.interfaces): the
// interface DawnLib's preloader adds to the game's content types, carrying their DawnLib info.
namespace Dawn.Interfaces
{
    public interface IDawnObject
    {
        object DawnInfo { get; set; }
    }
}
