# 버전 확인 스크립트의 공통 부분: Chromium 계열 브라우저의 창과 탭을 UI Automation 으로 읽는다.
# Program 이 enum·capture·close 스크립트 앞에 붙여 한 스크립트로 넘긴다 (Windows PowerShell 5.1).
Add-Type -AssemblyName UIAutomationClient, UIAutomationTypes

# Returns the window of a decimal handle, or $null when it is gone.
function Get-Window([string]$hwnd) {
    try { return [System.Windows.Automation.AutomationElement]::FromHandle([IntPtr][long]$hwnd) }
    catch { return $null }
}

# Adds the tab strip's tabs in order. Page content (Document) is skipped, so a web page's own
# tab widgets never count.
function Add-Tabs($element, $found) {
    $walker = [System.Windows.Automation.TreeWalker]::ControlViewWalker
    $child = $walker.GetFirstChild($element)
    while ($child -ne $null) {
        $type = $child.Current.ControlType
        if ($type -eq [System.Windows.Automation.ControlType]::TabItem) { [void]$found.Add($child) }
        elseif ($type -ne [System.Windows.Automation.ControlType]::Document) { Add-Tabs $child $found }
        $child = $walker.GetNextSibling($child)
    }
}

function Get-Tabs($window) {
    $found = New-Object System.Collections.ArrayList
    Add-Tabs $window $found
    # The comma keeps PowerShell from unrolling the list.
    return ,$found
}

function Get-RuntimeId($element) { return ($element.GetRuntimeId() -join '.') }

function Write-Json($value) { [Console]::Out.Write((ConvertTo-Json $value -Compress -Depth 4)) }
