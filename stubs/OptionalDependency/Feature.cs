// Stand-in for a mod's optional dependency: built so that BrokenMod compiles, never installed.
namespace OptionalDependency {
    public class Feature { }
}
