/*
 * Stand-in for the Java client shell that JcmRunner starts (an outside host this machine lacks).
 * Started as `Jcm --shell --clientpath=<folder> [-wks=<server>]`, it prints the banner JcmRunner
 * waits for, then runs each line it reads through `<folder>/cm` (cm on the PATH when the folder is
 * empty), in the shell's own folder, until `exit`. A line may end with
 * --shelloutputfile="<file>": the command's output and `CommandResult <code>` then go into that
 * file in one write; otherwise they are printed.
 */
package com.codicesoftware.plastic.test;

import java.io.BufferedReader;
import java.io.ByteArrayOutputStream;
import java.io.File;
import java.io.InputStream;
import java.io.InputStreamReader;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.nio.file.StandardCopyOption;
import java.util.ArrayList;
import java.util.List;

public class Jcm {
    static final String OUTPUT_FILE_OPTION = "--shelloutputfile=";

    public static void main(String[] args) throws Exception {
        String clientPath = "";
        String wks = null;
        for (String arg : args) {
            if (arg.startsWith("--clientpath="))
                clientPath = arg.substring("--clientpath=".length());
            else if (arg.startsWith("-wks="))
                wks = arg;
        }

        String cm = clientPath.isEmpty() ? "cm" : new File(clientPath, "cm").getPath();

        System.out.println("Plastic SCM java shell");
        System.out.flush();

        BufferedReader input = new BufferedReader(
            new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = input.readLine()) != null) {
            line = line.trim();
            if (line.isEmpty())
                continue;
            if (line.equals("exit"))
                break;

            List<String> command = new ArrayList<>();
            command.add(cm);
            String outputFile = null;
            List<String> tokens = tokenize(line);
            for (int i = 0; i < tokens.size(); i++) {
                String token = tokens.get(i);
                if (i == 0 && token.equals("cm"))
                    continue;
                if (token.startsWith(OUTPUT_FILE_OPTION))
                    outputFile = token.substring(OUTPUT_FILE_OPTION.length());
                else
                    command.add(token);
            }
            if (wks != null && command.stream().noneMatch(t -> t.startsWith("-wks=")))
                command.add(wks);

            String result = run(command);
            if (outputFile == null) {
                System.out.println(result);
                System.out.flush();
                continue;
            }

            Path target = Paths.get(outputFile);
            Path tmp = Paths.get(outputFile + ".tmp");
            Files.write(tmp, result.getBytes(StandardCharsets.UTF_8));
            Files.move(tmp, target, StandardCopyOption.ATOMIC_MOVE);
        }
    }

    static String run(List<String> command) throws Exception {
        ProcessBuilder builder = new ProcessBuilder(command);
        builder.redirectErrorStream(true);
        Process process = builder.start();
        process.getOutputStream().close();

        ByteArrayOutputStream output = new ByteArrayOutputStream();
        try (InputStream stream = process.getInputStream()) {
            stream.transferTo(output);
        }
        int code = process.waitFor();

        String text = output.toString(StandardCharsets.UTF_8);
        if (!text.isEmpty() && !text.endsWith("\n"))
            text += "\n";
        return text + "CommandResult " + code;
    }

    // Splits a line on blanks outside double quotes, dropping the quotes.
    static List<String> tokenize(String line) {
        List<String> result = new ArrayList<>();
        StringBuilder token = new StringBuilder();
        boolean inQuotes = false;
        boolean hasToken = false;
        for (char ch : line.toCharArray()) {
            if (ch == '"') {
                inQuotes = !inQuotes;
                hasToken = true;
            } else if (ch == ' ' && !inQuotes) {
                if (hasToken)
                    result.add(token.toString());
                token.setLength(0);
                hasToken = false;
            } else {
                token.append(ch);
                hasToken = true;
            }
        }
        if (hasToken)
            result.add(token.toString());
        return result;
    }
}
