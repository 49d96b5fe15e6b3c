using MelonLoader;

[assembly: MelonInfo(typeof(GangBeastsChaos.ChaosMod), "Chaos Mod", "3.3.3", "Chaos Mod developers")]
