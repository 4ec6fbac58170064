using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// Puts a settled boss's Aspects to work: the behaviours they need, the registries that act for
/// them, and on the owner the partner a Twin or Tethered boss still lacks.
/// </summary>
public static class AspectBehaviours
{
	public static void Install(EliteController controller)
	{
		CreatureTraits traits = controller.Traits;
		if (traits.Echo) EchoLink.Track(controller);
		if (!traits.Any || traits.Decoy) return;
		if (traits.HasAspect(Aspect.Adaptive)) controller.InstallBehaviour<AdaptiveBehaviour>();
		if (traits.HasAspect(Aspect.Portalbound)) controller.InstallBehaviour<PortalboundBehaviour>();
		if (traits.HasAspect(Aspect.Gravitic)) GraviticPull.Track(controller);
		if (traits.HasAspect(Aspect.Nightfall)) NightfallBlend.Track(controller);
		if (traits.HasAspect(Aspect.Nightfall)) controller.InstallBehaviour<NightfallTornadoes>();
		if (traits.HasAspect(Aspect.Mending)) controller.InstallBehaviour<MendingBehaviour>();
		if (traits.HasAspect(Aspect.Fixated)) controller.InstallBehaviour<FixatedBehaviour>();
		if (traits.HasAspect(Aspect.Stormbound)) controller.InstallBehaviour<StormboundBehaviour>();
		if (traits.HasAspect(Aspect.Colossal)) Colossal.Slow(controller);
		// Copies never call up copies of their own.
		if (traits.PhantomCopy || traits.Echo || !controller.IsOwner()) return;
		if (traits.HasAspect(Aspect.Phantom)) controller.InstallBehaviour<PhantomBehaviour>();
		if (traits.HasAspect(Aspect.Summoner)) controller.InstallBehaviour<SummonerBehaviour>();
		if (traits.HasAspect(Aspect.Echoing)) controller.InstallBehaviour<EchoBehaviour>();
		ZDO zdo = controller.View.GetZDO();
		if (traits.HasAspect(Aspect.Twin) && AspectStore.GetTwin(zdo) == ZDOID.None) BossCopy.Make(controller, Aspect.Twin);
		if (traits.HasAspect(Aspect.Tethered) && AspectStore.GetTether(zdo) == ZDOID.None) BossCopy.Make(controller, Aspect.Tethered);
	}
}
