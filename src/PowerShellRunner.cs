using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace PortableUpdateManager
{
    internal sealed class PowerShellTimeoutException : Exception
    {
        public PowerShellTimeoutException()
            : base("PM_PS_TIMEOUT: 브라우저 제어 작업이 제한 시간 안에 끝나지 않았습니다.") { }
    }

    internal static class PowerShellRunner
    {
        // 고정 부트스트랩만 명령줄 인자로 받는다. 표시 이름·URL을 명령줄 문자열에 넣으면
        // 따옴표와 `;` 를 포함한 외부 북마크가 PowerShell 명령으로 해석될 수 있다.
        private static readonly string Bootstrap = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';" +
            "[Console]::OutputEncoding=New-Object System.Text.UTF8Encoding($false);" +
            "$s=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::In.ReadToEnd().Trim()));" +
            ". ([scriptblock]::Create($s))"));

        /// <summary>
        /// The script and its parameters never touch the command line. The fixed bootstrap goes in
        /// through -EncodedCommand, which takes base64 of UTF-16LE. The script goes in on stdin as
        /// base64 of UTF-8, and parameters go in as environment variables.
        /// </summary>
        public static async Task<string> Run(string script, Dictionary<string, string> env, int timeoutMs)
        {
            var psi = new ProcessStartInfo(
                System.IO.Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Bootstrap);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // These decoders match the BOM-less UTF-8 that the bootstrap sets for console output.
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;

            using (var p = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                // Exited only fires because EnableRaisingEvents is set. The handler is attached
                // before Start so an early exit is not missed.
                p.Exited += (s, e) => exited.TrySetResult(true);
                p.Start();
                var timeout = Task.Delay(timeoutMs);

                // 출력 드레인은 stdin 쓰기보다 먼저 시작한다. 스크립트가 종료 코드 전에 stdout을
                // 파이프 버퍼보다 크게 쓰는 정상 명령을 양쪽 완료 대기에서 서로 막지 않게 한다.
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                var body = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(script)));
                // Closing stdin after the body is what lets ReadToEnd in the bootstrap return.
                var stdin = Task.Run(() =>
                {
                    // Write errors are ignored so that a process that exited early still reports
                    // its own exit code and stderr.
                    try { p.StandardInput.BaseStream.Write(body, 0, body.Length); p.StandardInput.Close(); }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException ||
                                               ex is InvalidOperationException) { }
                });

                // 제한 시간은 전체 프로세스 수명에 걸고, 넘기면 자식 프로세스를 끝낸다.
                var all = Task.WhenAll(exited.Task, stdout, stderr, stdin);
                // All four tasks share one deadline. A hang in exit, either stream or the stdin
                // write all counts as a timeout.
                if (await Task.WhenAny(all, timeout) != all)
                {
                    // Kill can fail if the process has just exited. The distinct exception type
                    // lets callers tell a timeout apart from a failure.
                    try { p.Kill(); } catch (Exception) { }
                    throw new PowerShellTimeoutException();
                }
                var output = stdout.Result;
                var error = stderr.Result;

                // The message is stderr if present, else stdout, else the bare exit code.
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(
                        (error.Length > 0 ? error : output.Length > 0 ? output : "PowerShell 종료 코드 " + p.ExitCode)
                        .Trim());
                return output.Trim();
            }
        }
    }
}
