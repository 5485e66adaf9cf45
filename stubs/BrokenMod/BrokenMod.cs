// Stand-in for an installed mod whose optional dependency is absent: one of its types cannot load,
// another is a loadable contact type.
namespace BrokenMod {
    public class GrappleContact : Photon.Pun.Simple.ContactTrigger { }

    public class OptionalGrapple : OptionalDependency.Feature { }
}
