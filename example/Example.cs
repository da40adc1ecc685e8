#:project ../src/DisposableTheo.csproj
#:property PublishAot=false
// The loader registers the mod and switches it on; the player throws the crystal up.
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DisposableTheo;

DisposableTheoModule module = new();
EverestModule.Register(module);
TextMenu menu = new();
module.CreateModMenuSection(menu, false);
var enabled = (TextMenuExt.OptionSubMenu)menu.Items[0];
enabled.Press();
enabled.Menus[1].Items[2].Press();
TheoCrystal theo = new();
Player player = new() { Holding = theo.Hold, Speed = new(0, -100) };
Input.MoveY = -1;
player.Throw();
Console.WriteLine($"Thrown up: crystal speed {theo.Speed}, player Speed.Y -100 -> {player.Speed.Y}");
