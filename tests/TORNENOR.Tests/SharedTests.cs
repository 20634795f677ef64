using System.Text;
using TORNENOR.Shared.I18n;
using TORNENOR.Shared.Install;
using TORNENOR.Shared.Native;
using TORNENOR.Shared.Security;
using TORNENOR.Shared.Storage;
using Xunit;

namespace TORNENOR.Tests;

public class SharedTests
{
    [Fact]
    public void Textos_ArquivoDeLocaleFallbackEEmbutidos()
    {
        // The locale file is created next to the test binaries and deleted in finally, so other
        // tests see only the embedded texts.
        var locales = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "locales")).FullName;
        var enUs = Path.Combine(locales, "en_US.json");
        try
        {
            File.WriteAllText(enUs, """{ "btn_install": "Install now", "n": 3 }""");
            I18nService.Load();
            Assert.Equal("Install now", I18nService.Get("btn_install"));
            // "n" holds a number, not a string, so Get returns the supplied fallback.
            Assert.Equal("fb", I18nService.Get("n", "fb"));
            // An unknown key with no fallback returns the key itself.
            Assert.Equal("sem_chave", I18nService.Get("sem_chave"));

            // A locale file that is valid JSON but not an object leaves the embedded text
            // "INSTALL" in place.
            File.WriteAllText(enUs, "[1, 2]");
            I18nService.Load();
            Assert.Equal("INSTALL", I18nService.Texts["btn_install"]);
        }
        finally { File.Delete(enUs); }
    }

    [Fact]
    public void Marks_OcultaNo2024ERestauraNo2020()
    {
        var raiz = TestEnv.NovaPasta();
        Directory.CreateDirectory(Path.Combine(raiz, "Scenery", "PP08"));
        File.WriteAllText(Path.Combine(raiz, "Scenery", "PP08", "PP08.bgl"), "x");
        File.WriteAllText(Path.Combine(raiz, "Scenery", "pp40.xml"), "x");
        File.WriteAllText(Path.Combine(raiz, "Scenery", "SBFZ.bgl"), "x");

        // The count of 3 covers the PP08 folder, the PP08.bgl inside it and pp40.xml. SBFZ.bgl has
        // no marker name and is left alone.
        Assert.Equal(3, MarksProcessor.ProcessarPastasMarks(raiz, MarksProcessor.Modo.MSFS2024));
        Assert.True(File.Exists(Path.Combine(raiz, "Scenery", "PP08_FS20", "PP08_FS20.bgl")));
        Assert.True(File.Exists(Path.Combine(raiz, "Scenery", "pp40_FS20.xml")));
        Assert.True(File.Exists(Path.Combine(raiz, "Scenery", "SBFZ.bgl")));

        Assert.Equal(3, MarksProcessor.ProcessarPastasMarks(raiz, MarksProcessor.Modo.MSFS2020));
        Assert.True(File.Exists(Path.Combine(raiz, "Scenery", "PP08", "PP08.bgl")));
        Assert.True(File.Exists(Path.Combine(raiz, "Scenery", "pp40.xml")));
        // A root that does not exist returns 0 instead of throwing.
        Assert.Equal(0, MarksProcessor.ProcessarPastasMarks(Path.Combine(raiz, "nada"), MarksProcessor.Modo.MSFS2024));

        // Marcador dentro de outro marcador: os dois mudam de nome, nos dois sentidos.
        Directory.CreateDirectory(Path.Combine(raiz, "Scenery", "PP08", "PP40"));
        // Here the count is 4: PP08, PP08.bgl, the nested PP40 folder and pp40.xml.
        Assert.Equal(4, MarksProcessor.ProcessarPastasMarks(raiz, MarksProcessor.Modo.MSFS2024));
        Assert.True(Directory.Exists(Path.Combine(raiz, "Scenery", "PP08_FS20", "PP40_FS20")));
        Assert.Equal(4, MarksProcessor.ProcessarPastasMarks(raiz, MarksProcessor.Modo.MSFS2020));
        Assert.True(Directory.Exists(Path.Combine(raiz, "Scenery", "PP08", "PP40")));
    }

    [Fact]
    public void Marks_AjustarRelPathNosDoisSentidos()
    {
        // Output always uses backslashes, whatever separator the input uses.
        Assert.Equal(@"Scenery\PP08_FS20\PP08_FS20.bgl", MarksProcessor.AjustarRelPath("Scenery/PP08/PP08.bgl", MarksProcessor.Modo.MSFS2024));
        // The _FS20 suffix is matched case-insensitively, and the original casing of the name is
        // kept.
        Assert.Equal(@"Scenery\PP08\pp08.bgl", MarksProcessor.AjustarRelPath(@"Scenery\PP08_FS20\pp08_fs20.bgl", MarksProcessor.Modo.MSFS2020));
        Assert.Equal(@"Scenery\SBFZ.bgl", MarksProcessor.AjustarRelPath("Scenery/SBFZ.bgl", MarksProcessor.Modo.MSFS2024));
    }

    [Fact]
    public void Envelope_IdaEVoltaEAdulteracao()
    {
        var blob = TornenorCrypto.EncryptString("segredo");
        Assert.Equal("segredo", TornenorCrypto.TryDecryptString(blob));

        // Flipping one bit of the last byte must make decryption fail, and TryDecrypt must return
        // null rather than throw.
        blob[^1] ^= 0x01;
        Assert.Null(TornenorCrypto.TryDecrypt(blob));
        Assert.Null(TornenorCrypto.TryDecrypt(Encoding.UTF8.GetBytes("nao e envelope nenhum, so texto comum")));
    }

    [Fact]
    public void Dna_V3LegadoEBlacklist()
    {
        var pasta = TestEnv.NovaPasta();
        Assert.True(DnaFile.GravarDnaV3(pasta, "TORNENOR_Airport_SBFZ", "guid-1", "a@x.com"));
        var dna = DnaFile.LerDnaUniversal(pasta)!;
        // The values are id, machine, email, format version and blacklist flag, as written by
        // GravarDnaV3.
        Assert.Equal(("TORNENOR_Airport_SBFZ", "guid-1", "a@x.com", "v3", false), (dna.Id, dna.Machine, dna.Email, dna.VersaoLida, dna.Blacklist));

        Assert.True(DnaFile.GravarDnaV3(pasta, "x", "guid-1", "", blacklist: true));
        Assert.True(DnaFile.DnaEhBlacklisted(pasta));

        var legado = Path.Combine(pasta, "tornenor_dna.dat");
        File.Delete(legado);
        // A base64 JSON file with status "blacklisted" is read as the v1 format and flagged as
        // blacklisted.
        File.WriteAllText(legado, Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"id": "SBRJ", "machine": "m", "status": "blacklisted"}""")));
        dna = DnaFile.LerDnaUniversal(pasta)!;
        Assert.Equal(("SBRJ", "v1", true), (dna.Id, dna.VersaoLida, dna.Blacklist));

        File.WriteAllText(legado, "@@ lixo @@");
        // Content that is neither v3 nor base64 JSON reads as null.
        Assert.Null(DnaFile.LerDnaUniversal(pasta));
    }

    [Fact]
    public void Dna_RegrasDeMaquinaEEmail()
    {
        var pasta = TestEnv.NovaPasta();
        DnaFile.GravarDnaV3(pasta, "id", "guid-1", "a@x.com");
        // The email is compared case-insensitively. Omitting the email checks the machine only.
        Assert.True(DnaFile.DnaEhValidoPraMachine(pasta, "guid-1", "A@X.com"));
        Assert.True(DnaFile.DnaEhValidoPraMachine(pasta, "guid-1"));
        Assert.False(DnaFile.DnaEhValidoPraMachine(pasta, "guid-2", "a@x.com"));
        Assert.False(DnaFile.DnaEhValidoPraMachine(pasta, "guid-1", "b@x.com"));
        // "Other user" means the same machine with a different email. A different machine is never
        // "other user".
        Assert.True(DnaFile.DnaEhDeOutroUsuario(pasta, "guid-1", "b@x.com"));
        Assert.False(DnaFile.DnaEhDeOutroUsuario(pasta, "guid-1", "a@x.com"));
        Assert.False(DnaFile.DnaEhDeOutroUsuario(pasta, "guid-2", "b@x.com"));

        // An empty stored email accepts any email and is never "other user".
        DnaFile.GravarDnaV3(pasta, "id", "guid-1", "");
        Assert.True(DnaFile.DnaEhValidoPraMachine(pasta, "guid-1", "b@x.com"));
        Assert.False(DnaFile.DnaEhDeOutroUsuario(pasta, "guid-1", "b@x.com"));

        // A blacklisted DNA fails both checks, even for the owner's machine and email.
        DnaFile.GravarDnaV3(pasta, "id", "guid-1", "a@x.com", blacklist: true);
        Assert.False(DnaFile.DnaEhValidoPraMachine(pasta, "guid-1", "a@x.com"));
        Assert.False(DnaFile.DnaEhDeOutroUsuario(pasta, "guid-1", "b@x.com"));
    }

    [Fact]
    public void UserCache_LinksExternos()
    {
        TestEnv.LimparDados();
        Assert.False(UserCache.RegistrarLinkExterno("", "o", "l", "2020"));
        Assert.True(UserCache.RegistrarLinkExterno("TORNENOR_A", "/ext/TORNENOR_A", "/c20/TORNENOR_A", "2020"));
        Assert.True(UserCache.AtualizarLinkExternoPara("TORNENOR_A", "/c24/TORNENOR_A", "2024"));
        Assert.False(UserCache.AtualizarLinkExternoPara("TORNENOR_B", "/c24/TORNENOR_B", "2024"));
        Assert.Equal(new UserCache.SymlinkEntry("/ext/TORNENOR_A", "/c24/TORNENOR_A", "2024"), UserCache.ListarLinksExternos()["TORNENOR_A"]);

        Assert.True(UserCache.RemoverLinkExterno("TORNENOR_A"));
        Assert.False(UserCache.RemoverLinkExterno("TORNENOR_A"));
        Assert.Empty(UserCache.ListarLinksExternos());
    }

    [Fact]
    public void UserCache_ValoresDeRuntime()
    {
        TestEnv.LimparDados();
        Assert.Equal(("0.0.0", false, false, 0, "", ""), (UserCache.GetLastVersionSeen(), UserCache.GetRevalTrayPendente(),
            UserCache.GetAvisoTrayOculto(), UserCache.GetAppUpdateAdiadoCount(), UserCache.GetAppUpdateVersaoAlvo(), UserCache.GetTrayAutoLoginData()));

        Assert.False(UserCache.SetLastVersionSeen(""));
        UserCache.SetLastVersionSeen("2.0.1");
        UserCache.SetRevalTrayPendente(true);
        UserCache.SetAvisoTrayOculto(true);
        UserCache.SetAppUpdateAdiadoCount(2);
        UserCache.SetAppUpdateVersaoAlvo("2.1.0");
        UserCache.SetTrayAutoLoginData("2026-12-13");
        Assert.Equal(("2.0.1", true, true, 2, "2.1.0", "2026-12-13"), (UserCache.GetLastVersionSeen(), UserCache.GetRevalTrayPendente(),
            UserCache.GetAvisoTrayOculto(), UserCache.GetAppUpdateAdiadoCount(), UserCache.GetAppUpdateVersaoAlvo(), UserCache.GetTrayAutoLoginData()));

        File.WriteAllText(AppPaths.GetCachePath(), "{ corrompido");
        Assert.Empty(UserCache.LoadAll());
        Assert.Equal("0.0.0", UserCache.GetLastVersionSeen());
        Assert.False(UserCache.SetLastVersionSeen("2.0.2"));
        Assert.Equal("{ corrompido", File.ReadAllText(AppPaths.GetCachePath()));
    }
}
