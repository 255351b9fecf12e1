// Stand-in of the remote-support agent bratetor-remote.exe that RemoteSupportService starts with
// "--room <room> --token <agent token>". The real agent shares this PC's screen with the support
// desk, which is not rebuilt here: the stand-in only checks that it was given a session and then
// stays running as a connected agent until it is ended.
string? Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault();

var room = Option("--room");
var token = Option("--token");
if (string.IsNullOrWhiteSpace(room) || string.IsNullOrWhiteSpace(token))
{
    Console.Error.WriteLine("원격지원 세션 정보가 없습니다: --room 과 --token 이 필요합니다.");
    return 2;
}

Console.WriteLine($"원격지원 {room} 연결됨");
Thread.Sleep(Timeout.Infinite);
return 0;
