// Stand-in for the Fabric installer (client -dir D -mcversion M -loader L -noprofile), used only for local runs
// and tests: writes the loader's version json into D/versions like the real installer.
package net.fabricmc.installer;

import java.nio.file.*;

public class Main {
    public static void main(String[] a) throws Exception {
        String dir = ".", mc = null, loader = null;
        boolean noProfile = false;
        for (int i = 1; i < a.length; i++) {
            switch (a[i]) {
                case "-dir" -> dir = a[++i];
                case "-mcversion" -> mc = a[++i];
                case "-loader" -> loader = a[++i];
                case "-noprofile" -> noProfile = true;
                default -> { }
            }
        }
        if (a.length == 0 || !a[0].equals("client") || mc == null || loader == null) {
            System.err.println("usage: client -dir D -mcversion M -loader L [-noprofile]");
            System.exit(2);
        }
        Path d = Paths.get(dir);
        if (!noProfile && !Files.exists(d.resolve("launcher_profiles.json"))) {
            System.err.println("launcher_profiles.json not found in " + d);
            System.exit(1);
        }
        String id = "fabric-loader-" + loader + "-" + mc;
        Path v = Files.createDirectories(d.resolve("versions").resolve(id));
        Files.writeString(v.resolve(id + ".json"), "{\"id\":\"" + id + "\",\"inheritsFrom\":\"" + mc + "\",\"type\":\"release\","
                + "\"mainClass\":\"net.fabricmc.loader.impl.launch.knot.KnotClient\",\"arguments\":{\"game\":[],\"jvm\":[]},"
                + "\"libraries\":[{\"name\":\"net.fabricmc:fabric-loader:" + loader + "\",\"url\":\"https://maven.fabricmc.net/\"}]}\n");
        System.out.println("Installed " + id + " into " + v);
    }
}
