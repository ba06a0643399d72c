using PdkFriendServer.Logic;

// Local console mode. No argument: a typed game. Bot words, one per seat (ISMCTS, NEURAL,
// SOISMCTS, PDK): a bot game. --train: training data from the game. A saved pack file: that game
// resumed.
string[] botWords = { "ISMCTS", "NEURAL", "SOISMCTS", "PDK" };
var game = new PdkGameMain(null);
PdkGameMain.BotTypes = args.Where(botWords.Contains).ToArray();
game.BotMode = PdkGameMain.BotTypes.Length > 0;
TrainingCollector.Enabled = args.Contains("--train");
game.Test(args.FirstOrDefault(File.Exists) ?? "");
