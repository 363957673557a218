# 확인용 창의 탭을 순서대로 읽어 위치별 runtimeId 를 돌려준다.
$window = Get-Window $env:PM_BROWSER_HWND
if ($window -eq $null) { Write-Json @{ ok = $false; error = '확인용 브라우저 창을 찾지 못했습니다.' }; return }
$tabs = Get-Tabs $window
if ($tabs.Count -ne [int]$env:PM_EXPECTED_TAB_COUNT) {
    Write-Json @{ ok = $false; error = '확인용 브라우저 창의 탭 수가 예상과 다릅니다.' }
    return
}
$list = @()
for ($i = 0; $i -lt $tabs.Count; $i++) { $list += @{ position = $i + 1; runtimeId = Get-RuntimeId $tabs[$i] } }
Write-Json @{ ok = $true; tabs = $list }
