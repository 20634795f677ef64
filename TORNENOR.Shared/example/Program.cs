using System;
using System.IO;
using TORNENOR.Shared.Install;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Security;

// Uso: dotnet run --project TORNENOR.Shared/example -- <pasta> <2020|2024>
if (args.Length < 2)
{
    Console.WriteLine("Uso: <pasta> <2020|2024>");
    return 1;
}

var pasta = args[0];
// Any second argument other than "2024", including "2020", selects the 2020 mode.
var modo = args[1] == "2024" ? MarksProcessor.Modo.MSFS2024 : MarksProcessor.Modo.MSFS2020;

Console.WriteLine($"Marks processados ({modo}): {MarksProcessor.ProcessarPastasMarks(pasta, modo)}");

// The trailing separator is trimmed first because GetFileName of a path ending in a separator
// returns an empty name.
var gravou = DnaFile.GravarDnaV3(pasta, Path.GetFileName(Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar)),
    HardwareId.GetOrCreateMachineGuid(), email: "");
Console.WriteLine($"DNA gravado: {gravou}");
Console.WriteLine($"DNA lido: {DnaFile.LerDnaUniversal(pasta)}");
return 0;
