# 대상 탭을 runtimeId 로, 없으면 허용된 경우에만 위치로 찾아 닫고, 닫혔는지 확인한다.

# The close button is the tab's last Button child; an audio indicator may come before it.
function Find-CloseButton($tab) {
    $condition = New-Object System.Windows.Automation.PropertyCondition(
        [System.Windows.Automation.AutomationElement]::ControlTypeProperty, [System.Windows.Automation.ControlType]::Button)
    $buttons = $tab.FindAll([System.Windows.Automation.TreeScope]::Children, $condition)
    if ($buttons.Count -eq 0) { return $null }
    return $buttons[$buttons.Count - 1]
}

try {
    $window = Get-Window $env:PM_BROWSER_HWND
    if ($window -eq $null) { Write-Json @{ ok = $true; closed = $false; reason = 'window-missing' }; return }
    $tabs = Get-Tabs $window
    $size = $tabs.Count
    $index = -1
    if ($env:PM_TARGET_RUNTIME_ID) {
        for ($i = 0; $i -lt $size; $i++) { if ((Get-RuntimeId $tabs[$i]) -eq $env:PM_TARGET_RUNTIME_ID) { $index = $i } }
        if ($index -lt 0) { Write-Json @{ ok = $true; closed = $false; reason = 'tab-missing'; actualSize = $size }; return }
    } elseif ($env:PM_ALLOW_POSITION -eq '1' -and $size -eq [int]$env:PM_EXPECTED_TAB_COUNT) {
        $index = [int]$env:PM_TAB_POSITION
    } else {
        Write-Json @{ ok = $true; closed = $false; reason = 'layout-changed'; actualSize = $size }
        return
    }

    $tab = $tabs[$index]
    $target = Get-RuntimeId $tab
    # An inactive tab may hide its close button, so the tab is selected first when none shows.
    $button = Find-CloseButton $tab
    if ($button -eq $null) {
        $tab.GetCurrentPattern([System.Windows.Automation.SelectionItemPattern]::Pattern).Select()
        Start-Sleep -Milliseconds 200
        $button = Find-CloseButton $tab
    }
    if ($button -eq $null) { throw '탭의 닫기 단추를 찾지 못했습니다.' }
    $button.GetCurrentPattern([System.Windows.Automation.InvokePattern]::Pattern).Invoke()

    # The tab is gone once its runtime id has left the strip, or the window has closed with it.
    $deadline = (Get-Date).AddSeconds(5)
    do {
        Start-Sleep -Milliseconds 150
        $window = Get-Window $env:PM_BROWSER_HWND
        $left = @()
        if ($window -ne $null) { $left = @(foreach ($t in (Get-Tabs $window)) { Get-RuntimeId $t }) }
    } while ($left -contains $target -and (Get-Date) -lt $deadline)
    if ($left -contains $target) { throw '탭이 닫히지 않았습니다.' }
    Write-Json @{ ok = $true; closed = $true; actualSize = $size; targetPosition = $index + 1 }
}
catch {
    Write-Json @{ ok = $false; error = '브라우저 탭을 닫지 못했습니다: ' + $_.Exception.Message }
}
