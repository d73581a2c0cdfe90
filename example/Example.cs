/*
 * Does a host program's part: joins the arguments with tabs into Query.Run's one argument and
 * returns Run's result as the exit code.
 */
using System;

namespace ShellMenuQuery {
    public static class Example {
        public static int Main(string[] args) {
            return Query.Run(String.Join("\t", args));
        }
    }
}
