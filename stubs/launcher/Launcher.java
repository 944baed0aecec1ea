// Stand-in for the LandeTra game launcher that launcher.jar holds: says that it started, with the
// BRIMELIA value and its arguments, on stdout and in launched.txt in its working folder.
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.Arrays;

public class Launcher {
    public static void main(String[] args) throws Exception {
        String line = "LandeTra launcher started, BRIMELIA=" + System.getenv("BRIMELIA")
                + ", args=" + Arrays.toString(args);
        System.out.println(line);
        Files.writeString(Path.of("launched.txt"), line + System.lineSeparator());
    }
}
