// Stand-in for the game's signed-in cloud user: the user name and whether a premium account is
// active. Premium is off; only a test's own call (SetPremiumAccountActive, visible to the test
// assembly alone) turns it on, and premiumAcctChanged fires whenever it changes.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

public class CloudUser
{
	public delegate void PremiumAcctChangedDelegate(bool isActive);

	public static event PremiumAcctChangedDelegate premiumAcctChanged;

	static CloudUser s_Instance;

	public static CloudUser instance
	{
		get { return s_Instance ?? (s_Instance = new CloudUser()); }
	}

	bool m_PremiumAccountActive;

	public string userName = "";

	public bool isPremiumAccountActive
	{
		get { return m_PremiumAccountActive; }
	}

	internal void SetPremiumAccountActive(bool active)
	{
		if (active == m_PremiumAccountActive)
			return;
		m_PremiumAccountActive = active;
		if (premiumAcctChanged != null)
			premiumAcctChanged(active);
	}
}
