#!/bin/bash
# Applies the resources a Kubernetes step wrote into the working folder. The step's variables are
# read through get_octopusvariable; kubectl is already pointed at the target cluster.
set -e
shopt -s nullglob globstar

var() { get_octopusvariable "Octopus.Action.KubernetesContainers.$1"; }

# ComputedLabels is a flat JSON object of strings; each entry becomes key=value.
labels=$(var ComputedLabels | sed -e 's/^ *{//' -e 's/} *$//' -e 's/","/"\n"/g' | sed -e 's/^"//' -e 's/"$//' -e 's/":"/=/')
label_value() { echo "$labels" | grep "^$1=" | cut -d= -f2-; }

# Creates or updates a config map or secret from the data files, then labels it.
create_from_files() {
  local kind=$1 name=$2 extension=$3 args=()
  for file in *."$extension"; do
    args+=("--from-file=${file%.$extension}=$file")
  done
  kubectl create $kind "$name" "${args[@]}" --dry-run=client -o yaml | kubectl apply -f -
  if [ -n "$labels" ]; then
    kubectl label ${kind%% *} "$name" $labels --overwrite
  fi
}

if [ -f secret.yml ]; then
  kubectl apply -f secret.yml
fi

if [ "$(var KubernetesConfigMapEnabled)" = "True" ]; then
  create_from_files configmap "$(var ComputedConfigMapName)" config
fi

if [ "$(var KubernetesSecretEnabled)" = "True" ]; then
  create_from_files "secret generic" "$(var ComputedSecretName)" secret
fi

# The file name may be a pattern, when the resources come from a package.
for file in $(var CustomResourceYamlFileName); do
  if [ -f "$file" ]; then
    kubectl apply -f "$file"
  fi
done

deployment=$(var ComputedDeploymentName)
blue_green=""
if [ "$(var DeploymentStyle)" = "BlueGreen" ] && [ "$(var DeploymentPaused | tr A-Z a-z)" != "true" ] && [ -f deployment.yml ]; then
  blue_green=yes
fi

if [ -f deployment.yml ]; then
  kubectl apply -f deployment.yml
  if [ -n "$blue_green" ]; then
    # The new deployment must be ready before the service is pointed at it.
    kubectl rollout status "deployment/$deployment"
  fi
fi

# The service selects pods by Octopus.Kubernetes.DeploymentName, so applying it switches it over
# to the new deployment.
for file in service.yml ingress.yml; do
  if [ -f "$file" ]; then
    kubectl apply -f "$file"
  fi
done

if [ -n "$blue_green" ]; then
  # Older deployments of this step, environment and tenant are no longer selected: remove them.
  kubectl delete deployment -l "Octopus.Action.Id=$(label_value Octopus.Action.Id),Octopus.Environment.Id=$(label_value Octopus.Environment.Id),Octopus.Deployment.Tenant.Id=$(label_value Octopus.Deployment.Tenant.Id),Octopus.Kubernetes.DeploymentName!=$deployment"
fi
