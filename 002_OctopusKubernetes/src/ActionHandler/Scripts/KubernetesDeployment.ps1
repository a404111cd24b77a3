# Applies the resources a Kubernetes step wrote into the working folder. The step's variables are
# read from $OctopusParameters; kubectl is already pointed at the target cluster.
$ErrorActionPreference = "Stop"

function Get-StepVariable($name) { $OctopusParameters["Octopus.Action.KubernetesContainers.$name"] }

function Invoke-Kubectl {
    & kubectl @args
    if ($LASTEXITCODE -ne 0) { throw "kubectl $args failed with exit code $LASTEXITCODE" }
}

# ComputedLabels is a flat JSON object of strings; each entry becomes key=value.
$labels = @{}
$computedLabels = Get-StepVariable "ComputedLabels"
if ($computedLabels) {
    ($computedLabels | ConvertFrom-Json).PSObject.Properties | ForEach-Object { $labels[$_.Name] = $_.Value }
}
$labelArgs = @($labels.Keys | ForEach-Object { "$_=$($labels[$_])" })

# Creates or updates a config map or secret from the data files named by the step, then labels it.
function New-FromFiles($kind, $name, $dataVariable) {
    $fileArgs = @(foreach ($key in $OctopusParameters.Keys) {
        if ($key -match "^Octopus\.Action\.KubernetesContainers\.$dataVariable\[(.*)\]\.FileName$") { "--from-file=$($Matches[1])=$($OctopusParameters[$key])" }
    })
    $yaml = & kubectl create @kind $name @fileArgs --dry-run=client -o yaml
    if ($LASTEXITCODE -ne 0) { throw "kubectl create $kind $name failed with exit code $LASTEXITCODE" }
    $yaml | & kubectl apply -f -
    if ($LASTEXITCODE -ne 0) { throw "kubectl apply of $kind $name failed with exit code $LASTEXITCODE" }
    if ($labelArgs.Count -gt 0) { Invoke-Kubectl label $kind[0] $name @labelArgs --overwrite }
}

if (Test-Path "secret.yml") { Invoke-Kubectl apply -f "secret.yml" }

if ((Get-StepVariable "KubernetesConfigMapEnabled") -eq "True") {
    New-FromFiles @("configmap") (Get-StepVariable "ComputedConfigMapName") "ConfigMapData"
}

if ((Get-StepVariable "KubernetesSecretEnabled") -eq "True") {
    New-FromFiles @("secret", "generic") (Get-StepVariable "ComputedSecretName") "SecretData"
}

# The file name may be a pattern, when the resources come from a package.
$customResourceFiles = Get-StepVariable "CustomResourceYamlFileName"
if ($customResourceFiles) {
    Get-ChildItem -Path $customResourceFiles -File -ErrorAction SilentlyContinue | ForEach-Object { Invoke-Kubectl apply -f $_.FullName }
}

$deployment = Get-StepVariable "ComputedDeploymentName"
$blueGreen = (Get-StepVariable "DeploymentStyle") -ceq "BlueGreen" -and (Get-StepVariable "DeploymentPaused") -ne "true" -and (Test-Path "deployment.yml")

if (Test-Path "deployment.yml") {
    Invoke-Kubectl apply -f "deployment.yml"
    # The new deployment must be ready before the service is pointed at it.
    if ($blueGreen) { Invoke-Kubectl rollout status "deployment/$deployment" }
}

# The service selects pods by Octopus.Kubernetes.DeploymentName, so applying it switches it over
# to the new deployment.
foreach ($file in @("service.yml", "ingress.yml")) {
    if (Test-Path $file) { Invoke-Kubectl apply -f $file }
}

if ($blueGreen) {
    # Older deployments of this step, environment and tenant are no longer selected: remove them.
    $selector = "Octopus.Action.Id=$($labels['Octopus.Action.Id']),Octopus.Environment.Id=$($labels['Octopus.Environment.Id']),Octopus.Deployment.Tenant.Id=$($labels['Octopus.Deployment.Tenant.Id']),Octopus.Kubernetes.DeploymentName!=$deployment"
    Invoke-Kubectl delete deployment -l $selector
}
