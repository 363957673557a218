# 브라우저의 최상위 창을 나열하고, 실행 전에 없던 창 가운데 탭 수가 맞는 하나를 고른다.
$known = @($env:PM_KNOWN_HWNDS -split ',')
$expected = [int]$env:PM_EXPECTED_TAB_COUNT
$ids = @(Get-Process -Name $env:PM_BROWSER_PROCESS -ErrorAction SilentlyContinue | ForEach-Object { $_.Id })
$windows = @()
$candidates = @()
$fits = @()
$root = [System.Windows.Automation.AutomationElement]::RootElement
foreach ($w in $root.FindAll([System.Windows.Automation.TreeScope]::Children, [System.Windows.Automation.Condition]::TrueCondition)) {
    if ($ids -notcontains $w.Current.ProcessId) { continue }
    $hwnd = [string]$w.Current.NativeWindowHandle
    $windows += $hwnd
    if ($known -contains $hwnd) { continue }
    $candidates += $hwnd
    # The first call only records windows, so tabs are not counted then.
    if ($expected -gt 0 -and (Get-Tabs $w).Count -eq $expected) { $fits += $w }
}
$picked = ''
if ($fits.Count -eq 1) {
    $picked = [string]$fits[0].Current.NativeWindowHandle
    if ($env:PM_MAXIMIZE -eq '1') {
        # Maximizing is best effort; a window that refuses it is still picked.
        try {
            $fits[0].GetCurrentPattern([System.Windows.Automation.WindowPattern]::Pattern).SetWindowVisualState(
                [System.Windows.Automation.WindowVisualState]::Maximized)
        } catch { }
    }
}
Write-Json @{ windows = $windows; candidates = $candidates; picked = $picked }
