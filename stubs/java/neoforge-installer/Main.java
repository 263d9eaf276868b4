// Stand-in for the NeoForge installer (--installClient D), used only for local runs and tests: writes the loader's
// version json into D/versions and copies the loader library it carries into D/libraries, like the real one.
package net.neoforged.installer;

import java.nio.file.*;
import java.security.MessageDigest;

public class Main {
    public static void main(String[] a) throws Exception {
        Path d = null;
        for (int i = 0; i < a.length; i++)
            if (a[i].equals("--installClient")) d = Paths.get(i + 1 < a.length && !a[i + 1].startsWith("--") ? a[++i] : ".");
        if (d == null) fail("usage: --installClient DIR", 2);
        if (!Files.exists(d.resolve("launcher_profiles.json")))
            fail("There is no minecraft launcher profile in " + d + ", you need to run the launcher first!", 1);
        String v = new String(Main.class.getResourceAsStream("/neoforge-version.txt").readAllBytes()).trim();
        byte[] lib = Main.class.getResourceAsStream("/neoforge-loader.jar").readAllBytes();
        String[] p = v.split("\\.");
        String mc = "1." + p[0] + ("0".equals(p[1]) ? "" : "." + p[1]);
        String path = "net/neoforged/neoforge-loader-stub/" + v + "/neoforge-loader-stub-" + v + ".jar";
        StringBuilder sha1 = new StringBuilder();
        for (byte b : MessageDigest.getInstance("SHA-1").digest(lib)) sha1.append(String.format("%02x", b));
        Path libFile = d.resolve("libraries").resolve(path);
        Files.createDirectories(libFile.getParent());
        Files.write(libFile, lib);
        String id = "neoforge-" + v;
        Path vd = Files.createDirectories(d.resolve("versions").resolve(id));
        Files.writeString(vd.resolve(id + ".json"), "{\"id\":\"" + id + "\",\"inheritsFrom\":\"" + mc + "\",\"type\":\"release\","
                + "\"mainClass\":\"cpw.mods.bootstraplauncher.BootstrapLauncher\","
                + "\"arguments\":{\"game\":[\"--fml.neoForgeVersion\",\"" + v + "\"],\"jvm\":[\"-DlibraryDirectory=${library_directory}\"]},"
                + "\"libraries\":[{\"name\":\"net.neoforged:neoforge-loader-stub:" + v + "\",\"downloads\":{\"artifact\":{\"path\":\"" + path
                + "\",\"sha1\":\"" + sha1 + "\",\"size\":" + lib.length + ",\"url\":\"\"}}}]}\n");
        System.out.println("Installed " + id + " for Minecraft " + mc + " into " + d);
    }

    static void fail(String m, int code) {
        System.err.println(m);
        System.exit(code);
    }
}
